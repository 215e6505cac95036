/*
 * Passes a list of directory workspaces to the running-hours report view.
 */
using Models;

namespace WSM.ViewModels.Reports;

public class RunningHoursViewModel
{
    public List<DirectoryWorkspace> Workspaces { get; set; }
}
