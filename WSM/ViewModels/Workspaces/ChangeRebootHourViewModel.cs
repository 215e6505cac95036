/*
 * Carries an optional reboot hour for one workspace named by both an int and a string id.
 */
namespace WSM.ViewModels.Workspaces;

public class ChangeRebootHourViewModel
{
    public int DirectoryWorkspaceId { get; set; }
    public int? RebootHour { get; set; }
    public string WorkSpaceId { get; set; }
}
