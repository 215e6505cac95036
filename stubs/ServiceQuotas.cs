// Replacement for AWSSDK.ServiceQuotas, which no registry serves here: the client, requests,
// responses and model class the portal calls, with SDK v3 shapes. The client answers from the quotas
// of the in-memory stand-in (AwsStandIn.cs); it is own code written from the callers.
using Amazon.Runtime;
using Amazon.ServiceQuotas.Model;
using Stubs;

namespace Amazon.ServiceQuotas
{
    public class AmazonServiceQuotasConfig : StandInConfig
    {
    }

    public class AmazonServiceQuotasException : AmazonServiceException
    {
        public AmazonServiceQuotasException(string message, string errorCode) : base(message, ErrorType.Sender, errorCode, null, System.Net.HttpStatusCode.BadRequest) { }
    }

    public class AmazonServiceQuotasClient
    {
        readonly RegionEndpoint region;

        public AmazonServiceQuotasClient(AmazonServiceQuotasConfig config)
        {
            region = config.RegionEndpoint;
        }

        public AmazonServiceQuotasClient(AWSCredentials credentials, AmazonServiceQuotasConfig config) : this(config) { }

        /// <summary>
        /// All quotas of the service come in one response, while the SDK call pages with NextToken
        /// and MaxResults.
        /// </summary>
        public Task<ListServiceQuotasResponse> ListServiceQuotasAsync(ListServiceQuotasRequest request) => AwsStandIn.Run(region, s =>
            new ListServiceQuotasResponse { Quotas = AwsStandIn.Copy(s.Quotas.GetValueOrDefault(request.ServiceCode ?? "")) ?? new List<ServiceQuota>() });

        public Task<GetServiceQuotaResponse> GetServiceQuotaAsync(GetServiceQuotaRequest request) => AwsStandIn.Run(region, s =>
            new GetServiceQuotaResponse
            {
                Quota = AwsStandIn.Copy(s.Quotas.GetValueOrDefault(request.ServiceCode ?? "")?.FirstOrDefault(q => q.QuotaCode == request.QuotaCode))
                    ?? throw new AmazonServiceQuotasException($"The quota {request.QuotaCode} of service {request.ServiceCode} does not exist.", "NoSuchResourceException")
            });
    }
}

namespace Amazon.ServiceQuotas.Model
{
    public class ServiceQuota
    {
        public string QuotaCode { get; set; }
        public string QuotaName { get; set; }
        public double Value { get; set; }
    }

    public class ListServiceQuotasRequest
    {
        public string ServiceCode { get; set; }
    }

    public class ListServiceQuotasResponse : AmazonWebServiceResponse
    {
        public List<ServiceQuota> Quotas { get; set; } = new();
    }

    public class GetServiceQuotaRequest
    {
        public string ServiceCode { get; set; }
        public string QuotaCode { get; set; }
    }

    public class GetServiceQuotaResponse : AmazonWebServiceResponse
    {
        public ServiceQuota Quota { get; set; }
    }
}
