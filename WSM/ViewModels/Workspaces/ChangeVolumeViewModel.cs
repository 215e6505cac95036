/*
 * Holds optional root and user volume sizes in GiB, and a selected volume name and size picked
 * from VolumeList and VolumeOptions, for one workspace named by an int and a string id.
 */
namespace WSM.ViewModels.Workspaces;

public class ChangeVolumeViewModel
{
    public int DirectoryWorkspaceId { get; set; }
    public int? RootVolumeSizeGib { get; set; }
    public string SelectedVolume { get; set; }
    public int? SelectedVolumeSize { get; set; }
    public int? UserVolumeSizeGib { get; set; }
    public List<string> VolumeList { get; set; }
    public List<int> VolumeOptions { get; set; }
    public string WorkSpaceId { get; set; }
}
