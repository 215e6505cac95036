/*
 * Holds a workspace's current tags as WorkSpaces SDK Tag objects, the TagName and TagValue lists
 * to pick from with an optional selected tag, a typed new key and value, and the FixedTags and
 * FreeText flags.
 */
using Amazon.WorkSpaces.Model;
using Models;

namespace WSM.ViewModels.Workspaces;

public class ManageTagsViewModel
{
    public int DirectoryWorkspaceId { get; set; }
    public bool FixedTags { get; set; }
    public bool FreeText { get; set; }
    public string NewKey { get; set; }
    public string NewValue { get; set; }
    public int? SelectedTag { get; set; }
    public List<TagName> TagNames { get; set; }
    public List<TagValue> TagValues { get; set; }
    public List<Tag> Tags { get; set; }
    public string WorkSpaceId { get; set; }
}
