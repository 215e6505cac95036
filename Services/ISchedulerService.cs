namespace Services
{
    /// <summary>
    /// Entry points for recurring background jobs. Every job returns Task. Jobs that take an
    /// accountId run for that one account, and the rest take no arguments.
    /// </summary>
    public interface ISchedulerService
    {
        /// <summary>
        /// Get AutoDelete WorkSpaces
        /// </summary>
        Task AutoDeleteWorkSpaces();

        /// <summary>
        /// Perform AutoProvision actions
        /// </summary>
        Task AutoProvision();

        /// <summary>
        /// Check for passwords expiring soon
        /// </summary>
        Task CheckPasswords(string accountId);

        /// <summary>
        /// Check that the task status of WorkSpaces agrees with local status
        /// </summary>
        /// <returns></returns>
        Task CheckTasks();

        /// <summary>
        /// Check for inaccessible WorkSpaces
        /// </summary>
        Task CheckUnHealthy();

        /// <summary>
        /// Consume WorkSpaces Web user logs
        /// </summary>
        Task ConsumeWorkspaceWebUserLogs();

        /// <summary>
        /// Create files for AppStream
        /// </summary>
        Task CreateASFiles();

        /// <summary>
        /// Create Monthly Management Report
        /// </summary>
        Task CreateMMR();

        /// <summary>
        /// Troubleshooting. Get all hourly info
        /// </summary>
        /// <returns></returns>
        Task GetAllHours();

        /// <summary>
        /// Reboot all WorkSpaces
        /// </summary>
        Task RebootAllWorkSpaces();

        /// <summary>
        /// Send activity log via email
        /// </summary>
        Task SendActivityLog();

        /// <summary>
        /// Sync user WorkSpaces and directories
        /// </summary>
        Task SyncGroups();

        /// <summary>
        /// Update AS Timeout values
        /// </summary>
        Task UpdateASTimeout();

        /// <summary>
        /// Update cost and charge figures
        /// </summary>
        /// <returns></returns>
        Task UpdateChargeDataAsync();

        /// <summary>
        /// Get list of AppStream fleets
        /// </summary>
        Task UpdateFleets(string accountId);

        /// <summary>
        /// Record fleet usage
        /// </summary>
        Task UpdateFleetUsageData(string accountId);

        /// <summary>
        /// Update license usage and store current value
        /// </summary>
        Task UpdateLicenseUsage();

        /// <summary>
        /// Update date tracking orphans
        /// </summary>
        Task UpdateOrphans();

        /// <summary>
        /// Update AppStream sessions and costs
        /// </summary>
        Task UpdateSessionData(string accountId);

        /// <summary>
        /// Update tags on WorkSpaces
        /// </summary>
        Task UpdateTags();

        /// <summary>
        /// Update discovered WorkSpaces
        /// </summary>
        Task UpdateWorkSpaces(string accountId);
    }
}
