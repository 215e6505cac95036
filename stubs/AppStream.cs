// Replacement for AWSSDK.AppStream, which no registry serves here: the client, request, response,
// model and constant classes the portal calls, with SDK v3 shapes. DescribeFleets pages through the
// fleets of the in-memory stand-in (AwsStandIn.cs); it is own code written from the callers.
using Amazon.AppStream.Model;
using Amazon.Runtime;
using Stubs;

namespace Amazon.AppStream
{
    public class AmazonAppStreamConfig : StandInConfig
    {
    }

    public class AmazonAppStreamClient
    {
        readonly AmazonAppStreamConfig config;

        public AmazonAppStreamClient(AmazonAppStreamConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// The credentials are ignored here, unlike the SDK client, which signs its requests with
        /// them.
        /// </summary>
        public AmazonAppStreamClient(AWSCredentials credentials, AmazonAppStreamConfig config) : this(config) { }

        /// <summary>
        /// Reads fleets from the in-process account of the client's region instead of calling the
        /// service; this request carries only NextToken, so no fleet-name filter applies.
        /// </summary>
        public Task<DescribeFleetsResponse> DescribeFleetsAsync(DescribeFleetsRequest request) => AwsStandIn.Run(config.RegionEndpoint, s =>
            new DescribeFleetsResponse { Fleets = AwsStandIn.Page(s.Fleets, request.NextToken, 25, out var next), NextToken = next });
    }

    public class FleetState : ConstantClass
    {
        public FleetState(string value) : base(value) { }
        public static implicit operator FleetState(string value) => value == null ? null : new(value);
    }

    public class FleetType : ConstantClass
    {
        public FleetType(string value) : base(value) { }
        public static implicit operator FleetType(string value) => value == null ? null : new(value);
    }
}

namespace Amazon.AppStream.Model
{
    public class Fleet
    {
        public string Arn { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string ImageName { get; set; }
        public string InstanceType { get; set; }
        public FleetType FleetType { get; set; }
        public FleetState State { get; set; }
        public DateTime CreatedTime { get; set; }
        public ComputeCapacityStatus ComputeCapacityStatus { get; set; }
    }

    public class ComputeCapacityStatus
    {
        public int Desired { get; set; }
        public int Running { get; set; }
        public int InUse { get; set; }
        public int Available { get; set; }
    }

    public class DescribeFleetsRequest
    {
        public string NextToken { get; set; }
    }

    public class DescribeFleetsResponse : AmazonWebServiceResponse
    {
        public List<Fleet> Fleets { get; set; } = new();
        public string NextToken { get; set; }
    }
}
