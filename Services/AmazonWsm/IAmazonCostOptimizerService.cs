using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.S3;
using Models.Context;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Cost optimisation data from CloudWatch and S3. Several calls take the caller's WsmContext
    /// and clients, so the caller controls their scope and disposal.
    /// </summary>
    public interface IAmazonCostOptimizerService
    {
        /// <summary>
        /// Gets cost optimization data from CloudWatch
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        Task GetChargeData(WsmContext db);

        /// <summary>
        /// Gets metric data points from CloudWatch
        /// </summary>
        /// <param name="client"></param>
        /// <param name="starttime"></param>
        /// <param name="endtime"></param>
        /// <param name="workspace"></param>
        /// <returns></returns>
        Task<List<Datapoint>> GetDataPoints(AmazonCloudWatchClient client, DateTime starttime, DateTime endtime, string workspace, string metric);

        /// <summary>
        /// Get Datapoint Sum for today
        /// </summary>
        /// <param name="client"></param>
        /// <param name="dataPoints"></param>
        /// <returns></returns>
        List<Datapoint> GetSessionDataPoints(AmazonCloudWatchClient client, List<Datapoint> dataPoints);

        /// <summary>
        /// Calculates the total cost in hours based on amount of WorkSpace Connections
        /// </summary>
        /// <param name="sessions"></param>
        /// <returns></returns>
        int GetUserConnectedHours(List<int> sessions);

        /// <summary>
        /// Get user Session and billing information
        /// </summary>
        /// <param name="client"></param>
        /// <param name="sessionPoints"></param>
        /// <param name="workspace"></param>
        /// <param name="autoStopminutes"></param>
        /// <returns></returns>
        Task<List<int>> GetUserSessions(AmazonCloudWatchClient client, List<Datapoint> sessionPoints, string workspace, string mode, int autoStopminutes);

        /// <summary>
        /// Takes an S3 client and context from the caller, plus directory, region and account
        /// strings that select what to import.
        /// </summary>
        Task ImportCostOptimiserDataFromS3(AmazonS3Client s3Client, string directory, string region, string account, WsmContext db);
    }
}
