/*
 * Passes a list of workspace performance records to a report view.
 */
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class WorkspacePerformanceViewModel
{
    public List<WorkspacePerformance> Workspaces { get; set; }
}
