/*
 * Carries a protocol string for one workspace named by both an int and a string id.
 */
namespace WSM.ViewModels.Workspaces;

public class ChangeProtocolViewModel
{
    public int DirectoryWorkspaceId { get; set; }
    public string Protocol { get; set; }
    public string WorkSpaceId { get; set; }
}
