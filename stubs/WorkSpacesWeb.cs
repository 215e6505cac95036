// Replacement for AWSSDK.WorkSpacesWeb, which no registry serves here: the client, request, response,
// model and constant classes the portal calls, with SDK v3 shapes. ListPortals answers from the
// portals of the in-memory stand-in (AwsStandIn.cs); it is own code written from the callers.
using Amazon.Runtime;
using Amazon.WorkSpacesWeb.Model;
using Stubs;

namespace Amazon.WorkSpacesWeb
{
    public class AmazonWorkSpacesWebClient : IDisposable
    {
        readonly RegionEndpoint region;

        public AmazonWorkSpacesWebClient(RegionEndpoint region)
        {
            this.region = region;
        }

        public void Dispose() { }

        public Task<ListPortalsResponse> ListPortalsAsync(ListPortalsRequest request) => AwsStandIn.Run(region, s =>
            new ListPortalsResponse { Portals = AwsStandIn.Page(s.Portals, null, request.MaxResults, out _) });
    }

    public class InstanceType : ConstantClass
    {
        public InstanceType(string value) : base(value) { }
        public static implicit operator InstanceType(string value) => value == null ? null : new(value);
    }

    public class PortalStatus : ConstantClass
    {
        public PortalStatus(string value) : base(value) { }
        public static implicit operator PortalStatus(string value) => value == null ? null : new(value);
    }
}

namespace Amazon.WorkSpacesWeb.Model
{
    public class PortalSummary
    {
        public string PortalArn { get; set; }
        public string DisplayName { get; set; }
        public string PortalEndpoint { get; set; }
        public PortalStatus PortalStatus { get; set; }
        public InstanceType InstanceType { get; set; }
        public int MaxConcurrentSessions { get; set; }
        public string UserSettingsArn { get; set; }
        public string NetworkSettingsArn { get; set; }
        public string IpAccessSettingsArn { get; set; }
        public string TrustStoreArn { get; set; }
    }

    public class ListPortalsRequest
    {
        public int MaxResults { get; set; }
    }

    public class ListPortalsResponse : AmazonWebServiceResponse
    {
        public List<PortalSummary> Portals { get; set; } = new();
    }
}
