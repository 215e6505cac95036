/*
 * Carries a day count and a list of unused workspace records.
 */
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class UnusedWorkspacesViewModel
{
    public int Days { get; set; }
    public List<UnusedWorkspace> Workspaces { get; set; }
}
