using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Models.Dto;

namespace Services.AmazonWsm
{
    /// <summary>
    /// CloudWatch metrics for the dashboard, directories and single WorkSpaces. Most calls take
    /// account and region strings, so each call is scoped to one account and one region. Directory
    /// methods take a directory id and a display name, while WorkSpace methods take a WorkSpace id.
    /// Latency and launch-time figures come back as strings rather than numbers, so callers must
    /// parse them before doing any arithmetic. GetCloudWatchClient returns a client that the caller
    /// then owns. Log events also need the log group name.
    /// </summary>
    public interface IAmazonCloudWatchService
    {
        /// <summary>
        /// Returns CloudWatch metrics to be displayed Dashboard
        /// </summary>
        /// <returns>Dashboard Statistics - CloudMetrics</returns>
        Task<CloudMetrics> DashboardMetrics();

        /// <summary>
        /// Get average sync average for a day
        /// </summary>
        /// <param name="account">Account number</param>
        /// <param name="region">Region code</param>
        /// <param name="dirid">Directory Id</param>
        /// <param name="displayName">Friendly name</param>
        /// <returns></returns>
        Task<string> DirectoryLatency(string account, string region, string dirid, string displayName);

        /// <summary>
        /// Get average WorkSpaces launch time for a day
        /// </summary>
        /// <param name="account">Account number</param>
        /// <param name="region">Region code</param>
        /// <param name="dirid">Directory Id</param>
        /// <param name="displayName">Friendly name</param>
        /// <returns></returns>
        Task<string> DirectoryLaunchTime(string account, string region, string dirid, string displayName);

        /// <summary>
        /// Get Cloudwatch metrics
        /// </summary>
        /// <param name="account">Account number</param>
        /// <param name="region">Region code</param>
        /// <param name="wsid">WorkSpace Id</param>
        /// <returns>Area of UtilityCloudMetricsViewModel to populate</returns>
        Task<CloudMetrics> DirectoryMetrics(string account, string region, string wsid);

        /// <summary>
        /// Get CloudWatch client for account and region
        /// </summary>
        /// <param name="account">Account number</param>
        /// <param name="region">Region code</param>
        /// <returns></returns>
        Task<AmazonCloudWatchClient> GetCloudWatchClient(string account, string region);

        /// <summary>
        /// Get Workspace Log Data
        /// </summary>
        /// <param name="workspId">the workspace id for the log data</param>
        /// <param name="account">the account number for the chosen environment</param>
        /// <param name="region">the region of the chosen environment</param>
        /// <param name="logGroup">the log group for the instance</param>
        /// <returns></returns>
        Task<List<WorkSpaceLogEvent.logevent>> GetWorkspaceLogEvents(string workspId, string account, string region, string logGroup);

        /// <summary>
        /// Get login events for account and region
        /// </summary>
        /// <param name="account">Account number</param>
        /// <param name="region">Region code</param>
        /// <param name="wsid">WorkSpace Id</param>
        /// <returns></returns>
        Task<List<CWConnectionEvent>> LoginMetrics(string account, string region, string wsid);

        /// <summary>
        /// Get average WorkSpaces latency for a day
        /// </summary>
        /// <param name="account">Account number</param>
        /// <param name="region">Region code</param>
        /// <param name="wsid">WorkSpace Id</param>
        /// <returns></returns>
        Task<string> WorkSpaceLatency(string account, string region, string wsid);

        /// <summary>
        /// Get average WorkSpaces launch time for a day
        /// </summary>
        /// <param name="account">Account number</param>
        /// <param name="region">Region code</param>
        /// <param name="wsid">WorkSpace Id</param>
        /// <returns></returns>
        Task<string> WorkSpaceLaunchTime(string account, string region, string wsid);
    }
}
