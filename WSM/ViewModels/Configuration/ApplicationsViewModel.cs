/*
 * Holds application settings: group names, a path, an account string and three on/off switches.
 */
namespace WSM.ViewModels.Configuration;

public class ApplicationsViewModel
{
    public string AppGroup { get; set; }
    public string AppStreamAppGroup { get; set; }
    public string AppStreamGrpContext { get; set; }
    public bool Applications { get; set; }
    public bool CloudPaging { get; set; }
    public string DynAppPath { get; set; }
    public bool DynamicApps { get; set; }
    public string NumecentAccount { get; set; }
}
