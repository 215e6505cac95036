// Replacement for AWSSDK.CloudWatchLogs, which no registry serves here: the client, requests,
// responses, model and constant classes the portal calls, with SDK v3 shapes. A Logs Insights query
// runs over the stored log events of the in-memory stand-in (AwsStandIn.cs), understanding the
// "fields", "filter field = "value"" and "limit" commands; it is own code written from the callers.
using System.Text.RegularExpressions;
using Amazon.CloudWatchLogs.Model;
using Amazon.Runtime;
using Stubs;

namespace Amazon.CloudWatchLogs
{
    public class AmazonCloudWatchLogsConfig : StandInConfig
    {
    }

    public class AmazonCloudWatchLogsException : AmazonServiceException
    {
        public AmazonCloudWatchLogsException(string message, string errorCode) : base(message, ErrorType.Sender, errorCode, null, System.Net.HttpStatusCode.BadRequest) { }
    }

    public class AmazonCloudWatchLogsClient
    {
        readonly RegionEndpoint region;

        public AmazonCloudWatchLogsClient(AmazonCloudWatchLogsConfig config)
        {
            region = config.RegionEndpoint;
        }

        /// <summary>
        /// The credentials are ignored here, unlike the SDK client, which signs its requests with
        /// them.
        /// </summary>
        public AmazonCloudWatchLogsClient(AWSCredentials credentials, AmazonCloudWatchLogsConfig config) : this(config) { }

        public Task<StartQueryResponse> StartQueryAsync(StartQueryRequest request) => AwsStandIn.Run(region, s =>
        {
            var fields = new List<string>();
            var filters = new List<(string Field, string Value)>();
            var limit = request.Limit > 0 ? request.Limit : 1000;
            // Commands other than these three, such as sort or stats, are silently skipped here,
            // whereas the service applies them.
            foreach (var command in (request.QueryString ?? "").Split('|').Select(c => c.Trim()))
            {
                var filter = Regex.Match(command, @"^filter\s+(\S+)\s*=\s*""((?:[^""\\]|\\.)*)""$");
                if (command.StartsWith("fields "))
                    fields.AddRange(command[7..].Split(',').Select(f => f.Trim()));
                else if (command.StartsWith("limit "))
                    limit = Math.Min(limit, int.Parse(command[6..]));
                else if (filter.Success)
                    filters.Add((filter.Groups[1].Value, Regex.Replace(filter.Groups[2].Value, @"\\(.)", "$1")));
            }
            var start = DateTimeOffset.FromUnixTimeMilliseconds(request.StartTime).UtcDateTime;
            var end = DateTimeOffset.FromUnixTimeMilliseconds(request.EndTime).UtcDateTime;
            var id = Guid.NewGuid().ToString();
            // The rows are computed at once and stored under the query id; unlike the service,
            // they carry no @ptr field.
            s.Queries[id] = s.LogEvents.Where(e => e.LogGroup == request.LogGroupName && e.Time >= start && e.Time <= end && filters.All(f => e.Fields.GetValueOrDefault(f.Field) == f.Value))
                .OrderByDescending(e => e.Time)
                .Take(limit)
                .Select(e => (fields.Count > 0 ? fields : e.Fields.Keys.Prepend("@timestamp"))
                    .Select(f => new ResultField { Field = f, Value = f == "@timestamp" ? e.Time.ToString("yyyy-MM-dd HH:mm:ss.fff") : e.Fields.GetValueOrDefault(f) })
                    .Where(f => f.Value != null)
                    .ToList())
                .ToList();
            return new StartQueryResponse { QueryId = id };
        });

        /// <summary>
        /// Status is always Complete here, whereas the service can report Scheduled or Running
        /// until the query ends.
        /// </summary>
        public Task<GetQueryResultsResponse> GetQueryResultsAsync(GetQueryResultsRequest request) => AwsStandIn.Run(region, s =>
            new GetQueryResultsResponse
            {
                Status = "Complete",
                Results = AwsStandIn.Copy(s.Queries.GetValueOrDefault(request.QueryId ?? "") ?? throw new AmazonCloudWatchLogsException($"The query {request.QueryId} does not exist.", "ResourceNotFoundException"))
            });
    }

    public class QueryStatus : ConstantClass
    {
        public static readonly QueryStatus Scheduled = new("Scheduled");
        public static readonly QueryStatus Running = new("Running");

        public QueryStatus(string value) : base(value) { }
        public static implicit operator QueryStatus(string value) => value == null ? null : new(value);
    }
}

namespace Amazon.CloudWatchLogs.Model
{
    public class ResultField
    {
        public string Field { get; set; }
        public string Value { get; set; }
    }

    public class StartQueryRequest
    {
        public string LogGroupName { get; set; }
        public string QueryString { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public int Limit { get; set; }
    }

    public class StartQueryResponse : AmazonWebServiceResponse
    {
        public string QueryId { get; set; }
    }

    public class GetQueryResultsRequest
    {
        public string QueryId { get; set; }
    }

    public class GetQueryResultsResponse : AmazonWebServiceResponse
    {
        public QueryStatus Status { get; set; }
        public List<List<ResultField>> Results { get; set; } = new();
    }
}
