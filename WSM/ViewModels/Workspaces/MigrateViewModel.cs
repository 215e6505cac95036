/*
 * Pairs the chosen bundle id with the Bundle list on offer, for one workspace named by an int and
 * a string id.
 */
using Models;

namespace WSM.ViewModels.Workspaces;

public class MigrateViewModel
{
    public string BundleId { get; set; }
    public List<Bundle> Bundles { get; set; }
    public int DirectoryWorkspaceId { get; set; }
    public string WorkSpaceId { get; set; }
}
