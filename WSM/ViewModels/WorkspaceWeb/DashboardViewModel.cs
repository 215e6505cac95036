/*
 * Holds a dashboard's counts of active sessions, portals and users, its optional filters (date
 * range, event type, portal, user and page) with a fixed page size, and the lists it shows: logs,
 * portals, users, URL visit counts and costings. Sessions maps one int to another.
 */
using Models;

namespace WSM.ViewModels.WorkspaceWeb;

public class DashboardViewModel
{
    public int ActiveSessionCount { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public string EventType { get; set; }
    public bool IsActive { get; set; }
    public List<WorkspacesWebLog> Logs { get; set; }
    public int? Page { get; set; }
    public int PageSize { get; set; }
    public int PortalCount { get; set; }
    public int? PortalId { get; set; }
    public List<WorkspacesWebPortal> Portals { get; set; }
    public Dictionary<int, int> Sessions { get; set; }
    public List<UrlVisitCount> URLVisisted { get; set; }
    public int UserCount { get; set; }
    public int? UserId { get; set; }
    public List<WorkspacesWebUser> Users { get; set; }
    public List<WorkspacesWebCosting> WorkspacesWebCostings { get; set; }
}
