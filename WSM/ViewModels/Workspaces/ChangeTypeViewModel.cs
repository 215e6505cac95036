/*
 * Pairs the chosen compute type string with the Compute list on offer, for one workspace named by
 * both an int and a string id.
 */
using Amazon.WorkSpaces;

namespace WSM.ViewModels.Workspaces;

public class ChangeTypeViewModel
{
    public string ComputeType { get; set; }
    public List<Compute> ComputeTypes { get; set; }
    public int DirectoryWorkspaceId { get; set; }
    public string WorkSpaceId { get; set; }
}
