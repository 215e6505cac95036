// Stand-in for the AWS services whose SDK packages no registry serves here (WorkSpaces, WorkSpaces
// Web, CloudWatch, CloudWatch Logs, Cost Explorer, Directory Service, Service Quotas, AppStream): one
// in-memory account shared by the whole process, which the replacement clients act on under one lock.
// It is loaded at first use from the JSON file named by WSM_AWS_STANDIN (no variable or no file: an
// empty account). The file (see aws-standin.json) holds one region of the account:
//   AccountId, Region,
//   Directories, Bundles, Images, Workspaces, ConnectionStatus, ConnectionAliases, Fleets, Portals:
//     lists in the shape of the SDK model classes, constant values as strings;
//   Tags: { resourceId: [ { Key, Value } ] };
//   Quotas: { serviceCode: [ { QuotaCode, QuotaName, Value } ] };
//   Metrics: [ { Namespace, MetricName, Dimensions: { name: value }, Ago, Value } ];
//   LogEvents: [ { LogGroup, Ago, Fields: { name: value } } ];
//   Costs: [ { Dimensions: { SERVICE: name, ... }, Ago, Amounts: { BLENDED_COST: 1.5, ... } } ].
// Ago is a TimeSpan ("d.hh:mm:ss") before the time the file is loaded. A client of another region
// works on an empty account of its own; Cost Explorer, which has no region, on the file's.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Amazon;
using Amazon.AppStream.Model;
using Amazon.CloudWatchLogs.Model;
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpacesWeb.Model;

namespace Stubs
{
    public abstract class StandInConfig : ClientConfig
    {
        protected StandInConfig() : base(null) { }

        public override string RegionEndpointServiceName => "stand-in";
        public override string ServiceVersion => "stand-in";
        public override string UserAgent => "stand-in";

        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) => null;
    }

    internal class AwsStandIn
    {
        static readonly object Gate = new();
        static readonly JsonSerializerOptions Json = new() { Converters = { new ConstantConverter() } };
        static Dictionary<string, AwsStandIn> regions;
        static AwsStandIn home;
        static DateTime loaded;

        public string AccountId { get; set; } = "123456789012";
        public string Region { get; set; }
        public List<WorkspaceDirectory> Directories { get; set; } = new();
        public List<WorkspaceBundle> Bundles { get; set; } = new();
        public List<WorkspaceImage> Images { get; set; } = new();
        public List<Workspace> Workspaces { get; set; } = new();
        public List<WorkspaceConnectionStatus> ConnectionStatus { get; set; } = new();
        public List<ConnectionAlias> ConnectionAliases { get; set; } = new();
        public Dictionary<string, List<Amazon.WorkSpaces.Model.Tag>> Tags { get; set; } = new();
        public List<Fleet> Fleets { get; set; } = new();
        public List<PortalSummary> Portals { get; set; } = new();
        public Dictionary<string, List<Amazon.ServiceQuotas.Model.ServiceQuota>> Quotas { get; set; } = new();
        public List<MetricPoint> Metrics { get; set; } = new();
        public List<LogEvent> LogEvents { get; set; } = new();
        public List<CostRecord> Costs { get; set; } = new();
        // Results of the CloudWatch Logs queries started, by query id.
        internal readonly Dictionary<string, List<List<ResultField>>> Queries = new();

        public class Timed
        {
            public TimeSpan Ago { get; set; }
            public DateTime Time => loaded - Ago;
        }

        public class MetricPoint : Timed
        {
            public string Namespace { get; set; }
            public string MetricName { get; set; }
            public Dictionary<string, string> Dimensions { get; set; } = new();
            public double Value { get; set; }
        }

        public class LogEvent : Timed
        {
            public string LogGroup { get; set; }
            public Dictionary<string, string> Fields { get; set; } = new();
        }

        public class CostRecord : Timed
        {
            public Dictionary<string, string> Dimensions { get; set; } = new();
            public Dictionary<string, decimal> Amounts { get; set; } = new();
        }

        // The state of a region (null: the file's), loading the file at first use. Callers hold the lock.
        internal static AwsStandIn For(string region)
        {
            if (regions == null)
            {
                var path = Environment.GetEnvironmentVariable("WSM_AWS_STANDIN");
                loaded = DateTime.UtcNow;
                home = File.Exists(path) ? JsonSerializer.Deserialize<AwsStandIn>(File.ReadAllText(path), Json) : new AwsStandIn();
                regions = new Dictionary<string, AwsStandIn> { [home.Region ?? ""] = home };
            }
            if (region == null)
                return home;
            if (!regions.TryGetValue(region, out var state))
                regions[region] = state = new AwsStandIn { Region = region, AccountId = home.AccountId };
            return state;
        }

        // Runs one client call on the state of the client's region and answers it as the service does.
        internal static Task<T> Run<T>(RegionEndpoint region, Func<AwsStandIn, T> operation) where T : AmazonWebServiceResponse
        {
            try
            {
                lock (Gate)
                {
                    var response = operation(For(region?.SystemName));
                    response.HttpStatusCode = HttpStatusCode.OK;
                    return Task.FromResult(response);
                }
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        // A copy, so that callers never hold the stored objects.
        internal static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Json), Json);

        internal static string NewId(string prefix) => prefix + string.Concat(Enumerable.Range(0, 9).Select(_ => "0123456789abcdefghijklmnopqrstuvwxyz"[Random.Shared.Next(36)]));

        // One page of copies; the token is the position of the next page.
        internal static List<T> Page<T>(IEnumerable<T> items, string token, int limit, out string next)
        {
            var start = 0;
            if (token != null && !int.TryParse(token, out start))
                throw new AmazonServiceException("The NextToken is not valid.", ErrorType.Sender, "InvalidNextTokenException", null, HttpStatusCode.BadRequest);
            var all = items.ToList();
            limit = limit > 0 ? limit : 25;
            next = start + limit < all.Count ? (start + limit).ToString() : null;
            return all.Skip(start).Take(limit).Select(Copy).ToList();
        }

        internal static IPaginatedEnumerable<T> Pages<T>(Func<string, Task<(List<T> Items, string Next)>> fetch) => new Paginated<T> { Fetch = fetch };

        class Paginated<T> : IPaginatedEnumerable<T>
        {
            internal Func<string, Task<(List<T> Items, string Next)>> Fetch;

            public async IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
            {
                string token = null;
                do
                {
                    var (items, next) = await Fetch(token);
                    foreach (var item in items)
                        yield return item;
                    token = next;
                }
                while (token != null);
            }
        }

        // A plain grey PNG of the given size.
        internal static MemoryStream Png(int width, int height)
        {
            var pixels = new byte[(width + 1) * height];
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = (byte)(i % (width + 1) == 0 ? 0 : 0xE0);
            var data = new MemoryStream();
            using (var z = new ZLibStream(data, CompressionLevel.Optimal, true))
                z.Write(pixels);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8;
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            foreach (var (type, body) in new[] { ("IHDR", header), ("IDAT", data.ToArray()), ("IEND", Array.Empty<byte>()) })
            {
                var chunk = Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
                var crc = ~0u;
                foreach (var b in chunk)
                    for (var k = 0; k < 8; k++)
                        crc = ((crc ^ (uint)(b >> k)) & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                var number = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(number, body.Length);
                png.Write(number);
                png.Write(chunk);
                BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
                png.Write(number);
            }
            png.Position = 0;
            return png;
        }

        // Constant classes are stored as their string value.
        class ConstantConverter : JsonConverterFactory
        {
            public override bool CanConvert(Type type) => type.IsSubclassOf(typeof(ConstantClass));

            public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options) => (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(type));

            class Converter<T> : JsonConverter<T> where T : ConstantClass
            {
                public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => (T)Activator.CreateInstance(type, reader.GetString());

                public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
            }
        }
    }
}
