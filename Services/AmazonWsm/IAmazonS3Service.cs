using Amazon.S3;
using Amazon.S3.Model;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Returns an S3 client for the given account and region. The caller owns the returned client.
    /// </summary>
    public interface IAmazonS3Service
    {
        /// <summary>
        /// Get S3 client for account and region
        /// </summary>
        /// <param name="account">Account number</param>
        /// <param name="region">Region code</param>
        /// <returns></returns>
        Task<AmazonS3Client> GetS3Client(string account, string region);
    }
}
