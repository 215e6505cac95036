namespace Services.AmazonWsm
{
    /// <summary>
    /// EC2 work limited to syncing directory subnet data.
    /// </summary>
    public interface IAmazonEc2Service
    {
        /// <summary>
        /// Sync directories with subnet data
        /// </summary>
        Task UpdateDirectorySubnets();
    }
}
