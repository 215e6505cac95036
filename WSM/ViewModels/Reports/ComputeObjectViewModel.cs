/*
 * Passes a list of computer objects to a report view.
 */
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class ComputeObjectViewModel
{
    public List<ComputerObject> ComputerObjects { get; set; }
}
