// Replacement for AWSSDK.CostExplorer, which no registry serves here: the client, requests,
// responses, model and constant classes the portal calls, with SDK v3 shapes. The client sums and
// lists the cost records of the in-memory stand-in (AwsStandIn.cs); it is own code written from the
// callers.
using System.Globalization;
using Amazon.CostExplorer.Model;
using Amazon.Runtime;
using Stubs;

namespace Amazon.CostExplorer
{
    public class AmazonCostExplorerClient
    {
        static DateTime Day(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        static IEnumerable<AwsStandIn.CostRecord> Within(AwsStandIn s, DateTime from, DateTime to) => s.Costs.Where(r => r.Time.Date >= from && r.Time.Date < to);

        /// <summary>
        /// Context is ignored, and every distinct value comes back sorted in one response, without
        /// the NextPageToken paging of the service.
        /// </summary>
        public Task<GetDimensionValuesResponse> GetDimensionValuesAsync(GetDimensionValuesRequest request) => AwsStandIn.Run(null, s =>
            new GetDimensionValuesResponse
            {
                DimensionValues = Within(s, Day(request.TimePeriod.Start), Day(request.TimePeriod.End))
                    .Select(r => r.Dimensions.GetValueOrDefault(request.Dimension.Value)).Where(v => v != null).Distinct().Order()
                    .Select(v => new DimensionValuesWithAttributes { Value = v }).ToList()
            });

        // One result per day, or per calendar month when the granularity is monthly, over [Start, End).
        public Task<GetCostAndUsageResponse> GetCostAndUsageAsync(GetCostAndUsageRequest request) => AwsStandIn.Run(null, s =>
        {
            var response = new GetCostAndUsageResponse();
            // Any granularity but MONTHLY, HOURLY included, yields one result per day.
            var monthly = string.Equals(request.Granularity?.Value, "MONTHLY", StringComparison.OrdinalIgnoreCase);
            var end = Day(request.TimePeriod.End);
            for (var from = Day(request.TimePeriod.Start); from < end;)
            {
                var to = monthly ? new DateTime(from.Year, from.Month, 1).AddMonths(1) : from.AddDays(1);
                to = to < end ? to : end;
                // Only a Dimensions filter applies, as an exact value match; And, Or, Not, tag and
                // cost category filters of the SDK Expression have no counterpart here.
                var records = Within(s, from, to).Where(r => request.Filter?.Dimensions == null
                    || request.Filter.Dimensions.Values.Contains(r.Dimensions.GetValueOrDefault(request.Filter.Dimensions.Key.Value))).ToList();
                response.ResultsByTime.Add(new ResultByTime
                {
                    Total = request.Metrics.ToDictionary(m => m, m => new MetricValue { Amount = records.Sum(r => r.Amounts.GetValueOrDefault(m)).ToString(CultureInfo.InvariantCulture) })
                });
                from = to;
            }
            return response;
        });
    }

    public class Context : ConstantClass
    {
        public Context(string value) : base(value) { }
        public static implicit operator Context(string value) => value == null ? null : new(value);
    }

    public class Dimension : ConstantClass
    {
        public Dimension(string value) : base(value) { }
        public static implicit operator Dimension(string value) => value == null ? null : new(value);
    }

    public class Granularity : ConstantClass
    {
        public Granularity(string value) : base(value) { }
        public static implicit operator Granularity(string value) => value == null ? null : new(value);
    }
}

namespace Amazon.CostExplorer.Model
{
    public class DateInterval
    {
        public string Start { get; set; }
        public string End { get; set; }
    }

    public class DimensionValues
    {
        public Dimension Key { get; set; }
        public List<string> Values { get; set; } = new();
    }

    public class Expression
    {
        public DimensionValues Dimensions { get; set; }
    }

    public class DimensionValuesWithAttributes
    {
        public string Value { get; set; }
    }

    public class MetricValue
    {
        public string Amount { get; set; }
    }

    public class ResultByTime
    {
        public Dictionary<string, MetricValue> Total { get; set; } = new();
    }

    public class GetDimensionValuesRequest
    {
        public Context Context { get; set; }
        public Dimension Dimension { get; set; }
        public DateInterval TimePeriod { get; set; }
    }

    public class GetDimensionValuesResponse : AmazonWebServiceResponse
    {
        public List<DimensionValuesWithAttributes> DimensionValues { get; set; } = new();
    }

    public class GetCostAndUsageRequest
    {
        public DateInterval TimePeriod { get; set; }
        public Granularity Granularity { get; set; }
        public Expression Filter { get; set; }
        public List<string> Metrics { get; set; } = new();
    }

    public class GetCostAndUsageResponse : AmazonWebServiceResponse
    {
        public List<ResultByTime> ResultsByTime { get; set; } = new();
    }
}
