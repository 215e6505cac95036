/*
 * Gathers what one workspace details view shows: this workspace and a related one, its activity,
 * tasks, login and connection events, raw stats and aggregated utilisation, client, device and
 * platform strings, the FreeC and FreeD decimals, two image strings, the DameWare and Rdp flags
 * and the MSRA string. Tags holds a whole WorkSpaces SDK DescribeTagsResponse rather than a tag
 * list, so readers reach the tags through that response object.
 */
using Amazon.WorkSpaces.Model;
using Models;
using Models.Dto;

namespace WSM.ViewModels.Workspaces;

public class ViewWorkspaceDetailsViewModel
{
    public List<WorkspaceActivity> Activity { get; set; }
    public List<AggregatedUtilisationData> AggStats { get; set; }
    public string ClientIp { get; set; }
    public string ClientVersion { get; set; }
    public List<CWConnectionEvent> ConnectionEvents { get; set; }
    public bool DameWare { get; set; }
    public string DisplayName { get; set; }
    public decimal FreeC { get; set; }
    public decimal FreeD { get; set; }
    public DateTime LastLogin { get; set; }
    public string LatencyImage { get; set; }
    public string LaunchTimeImage { get; set; }
    public List<Models.Dto.WorkSpaceLogEvent.logevent> LoginEvents { get; set; }
    public string MSRA { get; set; }
    public string Platform { get; set; }
    public bool Rdp { get; set; }
    public DirectoryWorkspace RelatedWorkspace { get; set; }
    public List<Stat> Stats { get; set; }
    public DescribeTagsResponse Tags { get; set; }
    public DirectoryWorkspace ThisWorkspace { get; set; }
    public string UserDevice { get; set; }
    public List<PortalTask> WorkspaceTasks { get; set; }
}
