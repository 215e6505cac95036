/*
 * Contract for WorkSpaces Web data: configurations, portals, users, session and user counts,
 * per-portal session counts, browsing logs and costing. It also has a ConsumeBucketData operation.
 * Log queries share the WorkspacesWebLogRequest type, either paginated or as full lists.
 */
using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;

namespace Services
{
    public interface IWorkspacesWebService
    {
        Task<int> ActiveSessionCount();

        Task<WorkspacesWebConfiguration> AddWorkspacesWebConfiguration(WorkspacesWebConfiguration request);

        Task ConsumeBucketData();

        Task<Dictionary<int, int>> FetchSessionsPerPortal(WorkspacesWebLogRequest request);

        Task<WsmPaginatedResponse<WorkspacesWebLog>> FetchWorkspaceWebLogData(WorkspacesWebLogRequest request);

        Task<List<WorkspacesWebLog>> FetchWorkspaceWebLogs(WorkspacesWebLogRequest request);

        /// <summary>
        /// This fetch is synchronous, unlike the other log fetches, and returns visit counts per
        /// URL.
        /// </summary>
        List<UrlVisitCount> FetchWorkspaceWebLogSites(WorkspacesWebLogRequest request);

        /// <summary>
        /// Takes a start and end date plus an integer threshold, and returns costing rows.
        /// </summary>
        Task<List<WorkspacesWebCosting>> FetchWorkspaceWebSessionData(DateTime startDate, DateTime endDate, int threshold);

        Task<List<WorkspacesWebConfiguration>> GetConfigurations();

        Task<List<WorkspacesWebLog>> GetLatestLogs();

        Task<List<WorkspacesWebPortal>> GetPortals();

        Task<WorkspacesWebUser> GetUser(int id);

        Task<List<WorkspacesWebUser>> GetUsers();

        Task<int> PortalCount();

        Task<WorkspacesWebUser> UpdateUser(WorkspacesWebUser request);

        Task<int> UserCount();
    }
}
