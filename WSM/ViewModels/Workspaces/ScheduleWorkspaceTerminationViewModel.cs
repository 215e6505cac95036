/*
 * Carries an optional termination date for one workspace named by an int and a string id.
 */
namespace WSM.ViewModels.Workspaces;

public class ScheduleWorkspaceTerminationViewModel
{
    public int DirectoryWorkspaceId { get; set; }
    public DateTime? TerminationDate { get; set; }
    public string WorkSpaceId { get; set; }
}
