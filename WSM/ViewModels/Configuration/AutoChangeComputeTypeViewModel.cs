/*
 * Holds the AutoChange switch and four optional whole numbers. Null means no value was given.
 */
namespace WSM.ViewModels.Configuration;

public class AutoChangeComputeTypeViewModel
{
    public bool AutoChange { get; set; }
    public int? HMU { get; set; }
    public int? HPU { get; set; }
    public int? LMU { get; set; }
    public int? LPU { get; set; }
}
