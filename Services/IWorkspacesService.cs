using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;

namespace Services
{
    /// <summary>
    /// WorkSpace records, tags, provisioning reports, performance lists and scheduled rebuilds and
    /// starts.
    /// </summary>
    public interface IWorkspacesService
    {
        Task CreateRebootRequestAudit(RebootRequestAudit request);

        Task<PortalTag> CreateTag(PortalTag tag);

        /// <summary>
        /// Delete tag from WorkSpace
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <param name="keyName"></param>
        Task DeleteTag(int workspaceId, string keyName);

        Task<List<BundleImage>> GetBundleImageData();

        /// <summary>
        /// Get a list of computer objects that have no workspace
        /// </summary>
        /// <param name="ping"></param>
        /// <returns></returns>
        Task<List<ComputerObject>> GetComputeObjectsWithNoWorkspace(bool ping);

        /// <summary>
        /// Synchronous and paginated, while the export variant is async and unpaged.
        /// </summary>
        WsmPaginatedResponse<WorkspaceItem> GetFilteredOrderedWorkspaceList(WorkspaceDataRequest request);

        /// <summary>
        /// Get WorkSpaces with no corresponding computer object
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        Task<List<DirectoryWorkspace>> GetOrphanedWorkspaces(string username);

        Task<List<WorkspacePerformance>> GetOverprovisioned();

        Task<List<DirectoryWorkspace>> GetRunningHours(string username);

        /// <summary>
        /// Get tag from portal by Id
        /// </summary>
        /// <param name="id"></param>
        Task<PortalTag> GetTag(int id);

        /// <summary>
        /// Get tag by keyname
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <param name="keyName"></param>
        Task<PortalTag> GetTag(int workspaceId, string keyName);

        /// <summary>
        /// Get tags for WorkSpace
        /// </summary>
        /// <param name="WorkSpaceId"></param>
        /// <returns></returns>
        Task<DescribeTagsResponse> GetTags(string WorkSpaceId, AmazonWorkSpacesClient client);

        Task<List<WorkspacePerformance>> GetUnderprovisioned();

        /// <summary>
        /// There are four lookups: this one by portal int id, one by computer name, one by
        /// WorkSpaces id string, and one by WorkSpaces id plus username.
        /// </summary>
        DirectoryWorkspace GetWorkspace(int id);

        Task<DirectoryWorkspace> GetWorkspace(string computerName);

        Task<List<WorkspaceActivity>> GetWorkspaceActivity(string computerName, DateTime fromDate);

        DirectoryWorkspace GetWorkspaceByWorkSpId(string id);

        DirectoryWorkspace GetWorkspaceByWorkSpIdAndUsername(string id, string username);

        /// <summary>
        /// Get workspace provisioning error or complete for reporting
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<List<WorkspaceProvisionLog>> GetWorkspaceProvisionLogs(DateTime request);

        /// <summary>
        /// Matches on identity name and email together.
        /// </summary>
        List<DirectoryWorkspace> GetWorkspacesByIdentityName(string identityName, string email);

        List<DirectoryWorkspace> GetWorkspacesByUsername(string username);

        int GetWorkSpacesCount();

        Task<List<WorkspaceItem>> GetWorkspacesForExport(string username);

        /// <summary>
        /// Takes an upper and a lower threshold as separate ints.
        /// </summary>
        Task<List<DirectoryWorkspace>> GetWorkspaceWithAlerts(int upperThreshold, int lowerThreshold);

        Task<List<WorkspaceWithTags>> GetWorkspaceWithTags();

        /// <summary>
        /// A null customRebuildTime leaves the rebuild time unspecified. overrideNoRebuild is
        /// passed as its own flag.
        /// </summary>
        Task ScheduleRebuilds(bool overrideNoRebuild, string bundleId, TimeSpan? customRebuildTime);

        Task ScheduleStart(bool startAll, string bundleName, DateTime startDate);

        Task<List<string>> TagNames();

        /// <summary>
        /// Unused WorkSpaces
        /// </summary>
        /// <param name="days">day threshold to check</param>
        /// <param name="username">None = "" </param>
        /// <returns></returns>
        Task<List<UnusedWorkspace>> UnusedWorkspaces(int days, string username);

        Task<DirectoryWorkspace> UpdateWorkspace(DirectoryWorkspace workspace);

        Task<List<Stat>> WorkspaceStats(string id, int threshold);
    }
}
