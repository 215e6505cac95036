namespace Services.AmazonWsm
{
    /// <summary>
    /// AppStream file, session, fleet and group jobs. The overloads taking accountId are scoped to
    /// one account, and the parameterless ones are not.
    /// </summary>
    public interface IAmazonAppStreamService
    {
        /// <summary>
        /// Create session files for AppStream user count
        /// </summary>
        /// <returns></returns>
        Task CreateAppStreamFiles();

        /// <summary>
        /// Read session files and write stat data to portal database
        /// </summary>
        /// <returns></returns>
        Task ReadSessionFile(string accountId);

        /// <summary>
        /// Add fleet usage
        /// </summary>
        /// <returns></returns>
        Task RecordFleetUsage(string accountId);

        /// <summary>
        /// Add AppStream user groups to portal database
        /// </summary>
        /// <returns></returns>
        Task SyncAppGroups();

        /// <summary>
        /// Update fleets owned by Workspaces Troubleshooting Utility
        /// </summary>
        Task UpdateFleets();

        /// <summary>
        /// Update fleets owned by Workspaces Troubleshooting Utility
        /// </summary>
        Task UpdateFleetsForAccount(string accountId);

        /// <summary>
        /// Add fleet usage
        /// </summary>
        /// <returns></returns>
        Task UpdateFleetUsage();

        /// <summary>
        /// Get AppStream concurrent session numbers
        /// </summary>
        /// <returns></returns>
        Task UpdateSessionData();
    }
}
