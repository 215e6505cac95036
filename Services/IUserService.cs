/*
 * Contract for user data: roles, user records, dashboard tile configuration, activity history and
 * exports, workspace information and location cache summaries.
 */
using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;

namespace Services
{
    public interface IUserService
    {
        /// <summary>
        /// Takes a user id and returns a tile configuration. It is synchronous, as are
        /// GetUserTileConfiguration and UpdateUserTileConfiguration.
        /// </summary>
        UserTileConfiguration CreateDefaultTileConfiguration(string userId);

        Task<List<UserInfo24Dto>> Get24HourActivity();

        Task<List<ActivityDto>> GetActivityForExport(string username);

        Task<List<string>> GetActivityUsers();

        /// <summary>
        /// Returns one page of activity, wrapped in WsmPaginatedResponse and shaped by the
        /// UserActivityDataRequest.
        /// </summary>
        Task<WsmPaginatedResponse<ActivityDto>> GetFilteredOrderedUserActivityList(UserActivityDataRequest request);

        Task<List<IpLocationCache>> GetLocationCacheData();

        Task<List<LocationRegionTotal>> GetLocationSummaryCount();

        List<string> GetRoles(string userId);

        WsmUser GetUser(string userId);

        Task<List<WorkspaceActivity>> GetUserActivityData(string username, DateTime date);

        UserTileConfiguration GetUserTileConfiguration(string userId);

        Task<List<UserInfoDto>> GetWorkspaceInformation(string username);

        void UpdateUserTileConfiguration(UserTileConfiguration request);
    }
}
