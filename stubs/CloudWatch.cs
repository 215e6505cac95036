// Replacement for AWSSDK.CloudWatch, which no registry serves here: the client, requests, responses,
// model and constant classes the portal calls, with SDK v3 shapes (StartTimeUtc/EndTimeUtc). The
// client answers from the metric datapoints of the in-memory stand-in (AwsStandIn.cs); it is own
// code written from the callers.
using System.Text.Json;
using Amazon.CloudWatch.Model;
using Amazon.Runtime;
using Stubs;

namespace Amazon.CloudWatch
{
    public class AmazonCloudWatchConfig : StandInConfig
    {
    }

    public class AmazonCloudWatchException : AmazonServiceException
    {
        public AmazonCloudWatchException(string message, string errorCode) : base(message, ErrorType.Sender, errorCode, null, System.Net.HttpStatusCode.BadRequest) { }
    }

    public class AmazonCloudWatchClient : IDisposable
    {
        readonly RegionEndpoint region;

        public AmazonCloudWatchClient(AmazonCloudWatchConfig config)
        {
            region = config.RegionEndpoint;
        }

        /// <summary>
        /// The credentials are ignored here, unlike the SDK client, which signs its requests with
        /// them.
        /// </summary>
        public AmazonCloudWatchClient(AWSCredentials credentials, AmazonCloudWatchConfig config) : this(config) { }

        /// <summary>
        /// Does nothing here, whereas the SDK client releases its resources on Dispose.
        /// </summary>
        public void Dispose() { }

        // The statistic of the stored datapoints of one metric in [start, end), per period from start.
        static List<(DateTime Time, double Value)> Aggregate(AwsStandIn s, Model.Metric metric, DateTime start, DateTime end, int period, string statistic)
        {
            var ticks = TimeSpan.FromSeconds(period > 0 ? period : 60).Ticks;
            return s.Metrics.Where(p => p.Namespace == metric.Namespace && p.MetricName == metric.MetricName && p.Time >= start && p.Time < end
                    && p.Dimensions.Count == metric.Dimensions.Count && metric.Dimensions.All(d => p.Dimensions.GetValueOrDefault(d.Name) == d.Value))
                .GroupBy(p => start.AddTicks((p.Time - start).Ticks / ticks * ticks), p => p.Value)
                .OrderBy(g => g.Key)
                .Select(g => (g.Key, statistic switch
                {
                    "Average" => g.Average(),
                    "Maximum" => g.Max(),
                    "Minimum" => g.Min(),
                    "Sum" => g.Sum(),
                    "SampleCount" => g.Count(),
                    _ => throw new AmazonCloudWatchException($"The statistic {statistic} is not supported.", "InvalidParameterValue")
                }))
                .ToList();
        }

        public Task<GetMetricDataResponse> GetMetricDataAsync(GetMetricDataRequest request) => AwsStandIn.Run(region, s =>
        {
            var response = new GetMetricDataResponse();
            // Queries without a MetricStat yield no result here, whereas the service evaluates
            // expression queries; there is no paging either, so every datapoint comes back in one
            // response.
            foreach (var query in request.MetricDataQueries.Where(q => q.ReturnData && q.MetricStat != null))
            {
                var points = Aggregate(s, query.MetricStat.Metric, request.StartTimeUtc, request.EndTimeUtc, query.MetricStat.Period, query.MetricStat.Stat);
                if (request.ScanBy?.Value != "TimestampAscending")
                    points.Reverse();
                response.MetricDataResults.Add(new MetricDataResult { Label = query.MetricStat.Metric.MetricName, Timestamps = points.Select(p => p.Time).ToList(), Values = points.Select(p => p.Value).ToList() });
            }
            return response;
        });

        public Task<GetMetricStatisticsResponse> GetMetricStatisticsAsync(GetMetricStatisticsRequest request) => AwsStandIn.Run(region, s =>
        {
            var metric = new Model.Metric { Namespace = request.Namespace, MetricName = request.MetricName, Dimensions = request.Dimensions };
            // Always computes Maximum and ignores request.Statistics, unlike the service, which
            // returns each statistic asked for.
            return new GetMetricStatisticsResponse
            {
                Datapoints = Aggregate(s, metric, request.StartTimeUtc, request.EndTimeUtc, request.Period, "Maximum").Select(p => new Datapoint { Timestamp = p.Time, Maximum = p.Value }).ToList()
            };
        });

        public Task<GetMetricWidgetImageResponse> GetMetricWidgetImageAsync(GetMetricWidgetImageRequest request) => AwsStandIn.Run(region, s =>
        {
            JsonElement widget;
            try
            {
                widget = JsonDocument.Parse(request.MetricWidget).RootElement;
            }
            catch (JsonException e)
            {
                throw new AmazonCloudWatchException("The metric widget is not valid JSON: " + e.Message, "InvalidParameterInput");
            }
            var width = widget.TryGetProperty("width", out var w) ? w.GetInt32() : 600;
            var height = widget.TryGetProperty("height", out var h) ? h.GetInt32() : 395;
            // Returns a plain grey PNG of the widget's width and height rather than a rendered
            // graph as the service does; no metric named in the widget is read.
            return new GetMetricWidgetImageResponse { MetricWidgetImage = AwsStandIn.Png(width, height) };
        });
    }

    public class ScanBy : ConstantClass
    {
        public static readonly ScanBy TimestampDescending = new("TimestampDescending");
        public ScanBy(string value) : base(value) { }
        public static implicit operator ScanBy(string value) => value == null ? null : new(value);
    }

    public class StatusCode : ConstantClass
    {
        public static readonly StatusCode Complete = new("Complete");
        public StatusCode(string value) : base(value) { }
        public static implicit operator StatusCode(string value) => value == null ? null : new(value);
    }
}

namespace Amazon.CloudWatch.Model
{
    public class Dimension
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Metric
    {
        public string Namespace { get; set; }
        public string MetricName { get; set; }
        public List<Dimension> Dimensions { get; set; } = new();
    }

    public class MetricStat
    {
        public Metric Metric { get; set; }
        public int Period { get; set; }
        public string Stat { get; set; }
    }

    public class MetricDataQuery
    {
        public string Id { get; set; }
        public MetricStat MetricStat { get; set; }
        public bool ReturnData { get; set; }
    }

    public class MetricDataResult
    {
        public string Label { get; set; }
        public List<DateTime> Timestamps { get; set; } = new();
        public List<double> Values { get; set; } = new();
    }

    public class Datapoint
    {
        public DateTime Timestamp { get; set; }
        public double Maximum { get; set; }
    }

    public class GetMetricDataRequest
    {
        public DateTime StartTimeUtc { get; set; }
        public DateTime EndTimeUtc { get; set; }
        public List<MetricDataQuery> MetricDataQueries { get; set; } = new();
        public ScanBy ScanBy { get; set; }
    }

    public class GetMetricDataResponse : AmazonWebServiceResponse
    {
        public List<MetricDataResult> MetricDataResults { get; set; } = new();
    }

    public class GetMetricStatisticsRequest
    {
        public string Namespace { get; set; }
        public string MetricName { get; set; }
        public List<Dimension> Dimensions { get; set; } = new();
        public DateTime StartTimeUtc { get; set; }
        public DateTime EndTimeUtc { get; set; }
        public int Period { get; set; }
        public List<string> Statistics { get; set; } = new();
    }

    public class GetMetricStatisticsResponse : AmazonWebServiceResponse
    {
        public List<Datapoint> Datapoints { get; set; } = new();
    }

    public class GetMetricWidgetImageRequest
    {
        public string MetricWidget { get; set; }
    }

    public class GetMetricWidgetImageResponse : AmazonWebServiceResponse
    {
        public MemoryStream MetricWidgetImage { get; set; }
    }
}
