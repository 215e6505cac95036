/*
 * Builds CloudWatch clients for a given AWS account and region. It then uses them to render
 * WorkSpaces metric widgets as base64 PNG data URIs, sum connection-state counts per directory,
 * derive login and disconnect events from a workspace's UserConnected series, and run CloudWatch
 * Logs Insights queries for a workspace's session events. Every query path first reads the account
 * row from the WsmContext database: accounts not flagged as master get temporary credentials
 * through IAmazonCoreService.AssumeRole, while master accounts keep the SDK's default credentials.
 * DashboardMetrics calls DirectoryMetrics once per stored directory and adds the results together.
 * Failures are written both to a file through WriteToFile and to ILoggingService, and most public
 * methods fall back to an empty string, a list or a CloudMetrics rather than throwing CloudWatch
 * exceptions.
 */
using System.Linq.Expressions;
using Amazon.CloudWatchLogs.Model;
using Microsoft.EntityFrameworkCore;

using Models;
using Models.Context;
using Models.Dto;
using Models.Dto.WorkSpaceLogEvent;
using Microsoft.AspNetCore.Http;

using Models.Amazon;
using Utilities;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.Runtime;
using Metric = Amazon.CloudWatch.Model.Metric;
using Amazon;
using Newtonsoft.Json;
using System;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Each method opens its own database context and its own client, so calls on one instance
    /// share no client or connection.
    /// </summary>
    public class AmazonCloudWatchService : IAmazonCloudWatchService
    {
        /// <summary>
        /// A factory rather than a single context, so each method creates and disposes a
        /// short-lived WsmContext inside a using block.
        /// </summary>
        private IDbContextFactory<WsmContext> _contextFactory { get; set; }
        private string _defaultBucket = string.Empty;
        private string bucketName = "";
        private string keyName = "";
        private List<WorkspaceHoursAmazon> hours;
        private IAmazonCoreService _amazonCoreService;
        private ILoggingService _loggingService;
        /// <summary>
        /// Static, so every instance shares one value, and each new instance overwrites it with
        /// what GetRetries returns at construction time.
        /// </summary>
        public static int MaxRetries;
        /// <summary>
        /// Shared across instances like MaxRetries and reset from GetJitter each time an instance
        /// is constructed.
        /// </summary>
        public static int Jitter;
        public AmazonCloudWatchService(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService, ILoggingService loggingService)
        {
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
            _loggingService = loggingService;
            MaxRetries = _amazonCoreService.GetRetries();
            Jitter = _amazonCoreService.GetJitter();
        }
        public async Task<AmazonCloudWatchClient> GetCloudWatchClient(string account, string region)
        {
            // MaxErrorRetry 5 lets the SDK retry a failed request up to five times itself before
            // an exception reaches the retry loops further down; region must be a system name such
            // as us-east-1.
            AmazonCloudWatchConfig clientConfig = new() { MaxErrorRetry = 5, RegionEndpoint = RegionEndpoint.GetBySystemName(region) };

            // Starts with a client on the SDK's default credentials, which is what master accounts
            // and the failure path end up returning.
            AmazonCloudWatchClient client = new AmazonCloudWatchClient(clientConfig);
            try
            {
                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    // Non-master accounts need cross-account access. If no AWSAccounts row has
                    // this AccountId, FirstOrDefault yields null, the property read throws, and
                    // the catch below logs it and returns the default-credential client.
                    if (!db.AWSAccounts.FirstOrDefault(x => x.AccountId == account).MasterAccount)
                    {
                        var awsaccount = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
                        // get credentials for the account
                        var creds = await _amazonCoreService.AssumeRole(awsaccount.AccountId, awsaccount.RoleToAssum);
                        // get a client based on the creds
                        client.Dispose();
                        // The default-credential client is disposed before being replaced; the new
                        // client uses the assumed-role credentials with the same region and retry
                        // settings.
                        client = new AmazonCloudWatchClient(creds, clientConfig);
                    }

                }
            }
            catch (Exception ex)
            {
                // Logs to both the file and the logging service, then falls through to return the
                // client as it stands, so callers get an object rather than an exception even when
                // role assumption failed.
                _amazonCoreService.WriteToFile("AS1252 Getting CloudWatch client for account " + account + " " + ex.Message +  " " + DateTime.Now.ToString());
                _loggingService.CreateLog(ex.Message, "AmazonCloudWatchService", "GetCloudWatchClient", LoggingSeverity.Medium, ex);
            }
            // The caller owns the returned client; every method here that calls
            // GetCloudWatchClient holds it in a using declaration so it is disposed when the
            // method exits.
            return client;
        }




        /// <summary>
        /// Renders a 14-day InSessionLatency time series for one directory as a PNG through
        /// GetMetricWidgetImage and returns it as a data URI. An AmazonCloudWatchException yields
        /// an empty string, while other exceptions reach the caller.
        /// </summary>
        public async Task<string> DirectoryLatency(string account, string region, string dirid, string displayName)
        {
            var errors = new List<SetupError>();
            try
            {
                using var client = await GetCloudWatchClient(account, region);
                var props = new string[,]
               {
                  { "label", dirid }
               };
                // Metric rows in widget JSON are positional: namespace, metric name, then
                // dimension name and value pairs, so this row selects InSessionLatency where
                // DirectoryId equals dirid.
                var dimensions = new List<object> {
                      "AWS/WorkSpaces", "InSessionLatency", "DirectoryId",  dirid
                };
                var widgetmetrics = new List<List<object>>();
                widgetmetrics.Add(dimensions);
                // start -P14D and end P0D are ISO 8601 durations relative to now, giving the last
                // 14 days; with period 300 each point covers five minutes, about 4032 points
                // across the range (14 × 24 × 12).
                var latencyWidget = new LatencyWidget2
                {
                    view = "timeSeries",
                    stacked = false,
                    metrics = widgetmetrics,
                    period = 300,
                    liveData = true,
                    width = 500,
                    height = 250,
                    start = "-P14D",
                    end = "P0D",
                    title = displayName
                };
                // The serialized object is the MetricWidget JSON document sent to the API; with no
                // output format set, the image comes back as PNG.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(latencyWidget);
                var metricImageRequest = new GetMetricWidgetImageRequest { MetricWidget = json };
                var response = await client.GetMetricWidgetImageAsync(metricImageRequest);
                var ms = new MemoryStream(response.MetricWidgetImage.ToArray());
                var ImageBase64 = Convert.ToBase64String(response.MetricWidgetImage.ToArray());
                // Prefixing the base64 text with data:image/png;base64, lets the string be used
                // directly as an image source.
                return String.Format("data:image/png;base64,{0}", ImageBase64);
            }
            catch (AmazonCloudWatchException ex)
            {
                var se = new SetupError() { Test = "CloudWatch API", Error = ex.Message };
                errors.Add(se);
            }
            return "";
        }
        /// <summary>
        /// Same widget flow as DirectoryLatency but for SessionLaunchTime, with liveData false, so
        /// the newest periods that may still be incomplete are left out of the graph.
        /// </summary>
        public async Task<string> DirectoryLaunchTime(string account, string region, string dirid, string displayName)
        {
            var errors = new List<SetupError>();
            try
            {
                using var client = await GetCloudWatchClient(account, region);
                var props = new string[,]
               {
                  { "label", dirid }
               };
                var dimensions = new List<object> {
                      "AWS/WorkSpaces", "SessionLaunchTime", "DirectoryId",  dirid
                };
                var widgetmetrics = new List<List<object>>();
                widgetmetrics.Add(dimensions);
                var launchWidget = new LatencyWidget2
                {
                    view = "timeSeries",
                    stacked = false,
                    metrics = widgetmetrics,
                    period = 300,
                    liveData = false,
                    width = 500,
                    height = 250,
                    start = "-P14D",
                    end = "P0D",
                    title = displayName
                };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(launchWidget);
                var metricImageRequest = new GetMetricWidgetImageRequest { MetricWidget = json };
                // GetMetricWidgetImage returns the image in a MemoryStream; ToArray takes its
                // bytes for base64 encoding.
                var response = await client.GetMetricWidgetImageAsync(metricImageRequest);
                var ms = new MemoryStream(response.MetricWidgetImage.ToArray());
                var ImageBase64 = Convert.ToBase64String(response.MetricWidgetImage.ToArray());
                return String.Format("data:image/png;base64,{0}", ImageBase64);
            }
            catch (AmazonCloudWatchException ex)
            {
                var se = new SetupError() { Test = "CloudWatch API", Error = ex.Message };
                errors.Add(se);
            }
            return "";
        }
        /// <summary>
        /// Reads the latest five-minute Sum of five WorkSpaces health metrics for one directory in
        /// a single GetMetricData call and adds them into a CloudMetrics. The parameter wsid is
        /// used as the DirectoryId dimension value.
        /// </summary>
        public async Task<CloudMetrics> DirectoryMetrics(string account, string region, string wsid)
        {
            var errors = new List<SetupError>();
            CloudMetrics metrics = new CloudMetrics();

            try
            {
                using var client = await GetCloudWatchClient(account, region);

                // One dimension list is shared by all five metrics, so every query targets the
                // same directory.
                var UserConnected = new List<Dimension>{
                  new Dimension
                  {
                    Name = "DirectoryId",
                    Value = wsid
                   }
                };
                var metric1 = new Metric()
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "UserConnected",
                    Dimensions = UserConnected
                };
                var metricStat1 = new MetricStat()
                {
                    Period = 300,
                    Metric = metric1,
                    Stat = "Sum"
                };
                // Query ids must be unique within one request and start with a lower-case letter;
                // the results below are matched by Label, not by these ids.
                var metricDataQuery1 = new MetricDataQuery()
                {
                    Id = "connections",
                    ReturnData = true,
                    MetricStat = metricStat1
                };
                var metric2 = new Metric()
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "Stopped",
                    Dimensions = UserConnected
                };
                var metricStat2 = new MetricStat()
                {
                    Period = 300,
                    Metric = metric2,
                    Stat = "Sum"
                };
                var metricDataQuery2 = new MetricDataQuery()
                {
                    Id = "stopped",
                    ReturnData = true,
                    MetricStat = metricStat2
                };
                var metric3 = new Metric()
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "Available",
                    Dimensions = UserConnected
                };
                var metricStat3 = new MetricStat()
                {
                    Period = 300,
                    Metric = metric3,
                    Stat = "Sum"
                };
                var metricDataQuery3 = new MetricDataQuery()
                {
                    Id = "available",
                    ReturnData = true,
                    MetricStat = metricStat3
                };
                var metric4 = new Metric()
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "UnHealthy",
                    Dimensions = UserConnected
                };
                var metricStat4 = new MetricStat()
                {
                    Period = 300,
                    Metric = metric4,
                    Stat = "Sum"
                };
                var metricDataQuery4 = new MetricDataQuery()
                {
                    Id = "unhealthy",
                    ReturnData = true,
                    MetricStat = metricStat4
                };
                var metric5 = new Metric()
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "SessionDisconnect",
                    Dimensions = UserConnected
                };
                var metricStat5 = new MetricStat()
                {
                    Period = 300,
                    Metric = metric5,
                    Stat = "Sum"
                };
                var metricDataQuery5 = new MetricDataQuery()
                {
                    Id = "disconnect",
                    ReturnData = true,
                    MetricStat = metricStat5
                };
                // A five-minute window with a 300-second period asks for about one data point per
                // metric; if no point falls in it, that metric's Values list is empty and its
                // count stays zero.
                var request = new GetMetricDataRequest()
                {
                    StartTimeUtc = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(5)),
                    EndTimeUtc = DateTime.UtcNow,
                    MetricDataQueries = new List<MetricDataQuery> { metricDataQuery1, metricDataQuery2, metricDataQuery3, metricDataQuery4, metricDataQuery5 },
                };
                // Retries starts at 1 and is also the backoff multiplier: each throttled call
                // sleeps a random 1 to 3999 ms times the current value, so the sleep after the
                // third throttled call can reach about 12 seconds; at most nine calls are made.
                int Retries = 1;
                while (Retries < 10)
                {
                    try
                    {
                        var response = await client.GetMetricDataAsync(request);
                        var QueryResults = response.MetricDataResults;
                        foreach (var i in QueryResults)
                        {
                            // Each result is matched on its Label against a metric name, and only
                            // its first value is added; a result whose label matches none of the
                            // five names adds nothing.
                            if (i.Label == "UserConnected")
                            {
                                if (i.Values.Any())
                                {
                                    // The double is turned into text and parsed as an int, so a
                                    // sum of 3.0 becomes "3" and adds 3.
                                    metrics.UserConnected += int.Parse(i.Values[0].ToString());
                                }
                            }
                            if (i.Label == "Stopped")
                            {
                                if (i.Values.Any())
                                {
                                    metrics.Stopped += int.Parse(i.Values[0].ToString());
                                }
                            }
                            if (i.Label == "Available")
                            {
                                if (i.Values.Any())
                                {
                                    metrics.Available += int.Parse(i.Values[0].ToString());
                                }
                            }
                            if (i.Label == "UnHealthy")
                            {
                                if (i.Values.Any())
                                {
                                    metrics.Unhealthy += int.Parse(i.Values[0].ToString());
                                }
                            }
                            if (i.Label == "SessionDisconnect")
                            {
                                if (i.Values.Any())
                                {
                                    metrics.Disconnect += int.Parse(i.Values[0].ToString());
                                }
                            }
                        }
                        // A successful call ends the loop whether or not any values came back, so
                        // an idle directory yields zeros without retrying.
                        break;
                    }
                    catch (Exception e)
                    {
                        // Throttling is recognised by text in the exception message rather than by
                        // exception type; only this case retries, and any other error is logged
                        // and ends the loop with the counts already added.
                        if (e.Message.Contains("Rate exceeded"))
                        {
                            Thread.Sleep(new Random().Next(1, 4000) * Retries);
                            Retries += 1;
                            // Logging starts only once Retries passes 3, so the first two
                            // throttled attempts are not logged.
                            if (Retries > 3)
                            {
                                _amazonCoreService.WriteToFile("CWS 421 AWS API Rate Exceeded " + Retries.ToString() +  " " + DateTime.Now.ToString());
                                _loggingService.CreateLog("AWS API Rate Exceeded", "AmazonCloudWatchService", "DirectoryMetrics", LoggingSeverity.Medium, e);
                            }
                            continue;
                        }
                        _amazonCoreService.WriteToFile("CSW 426 AWS API Not accepting requests " + e.Message +  " " + DateTime.Now.ToString());
                        _loggingService.CreateLog("AWS API not accepting requests", "AmazonCloudWatchService", "DirectoryMetrics", LoggingSeverity.Medium, e);
                        break;
                    }
                }
                // Retries reaches 10 only when all nine calls were throttled; Available is then
                // set to 0 for this directory.
                if (Retries == 10) { metrics.Available = 0; }
                return metrics;
            }
            catch (AmazonCloudWatchException ex)
            {
                var se = new SetupError() { Test = "CloudWatch API", Error = ex.Message };
                errors.Add(se);
            }
            // Reached after an AmazonCloudWatchException, returning whatever counts the object
            // holds at that point.
            return metrics;
        }
        /// <summary>
        /// Adds up DirectoryMetrics over every row in Directories, one directory at a time, so the
        /// total wait grows with the number of directories and any throttling sleeps; each
        /// directory contributes whatever counts its DirectoryMetrics call returned.
        /// </summary>
        public async Task<CloudMetrics> DashboardMetrics()
        {
            CloudMetrics metrics = new CloudMetrics();
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                // ToList loads all directories before the loop, so no database query is left open
                // across the awaited CloudWatch calls.
                var dirs = db.Directories.ToList();
                foreach (var dir in dirs)
                {
                    var d = await DirectoryMetrics(dir.AccountId, dir.DirectoryRegion, dir.DirectoryId);
                    metrics.Available += d.Available;
                    metrics.Disconnect += d.Disconnect;
                    metrics.Stopped += d.Stopped;
                    metrics.Unhealthy += d.Unhealthy;
                    metrics.UserConnected += d.UserConnected;
                }
                return metrics;
            }
        }

        /// <summary>
        /// Turns one workspace's UserConnected series over the last seven days into Login and
        /// Disconnect events, newest first, by finding where the five-minute Minimum changes.
        /// </summary>
        public async Task<List<CWConnectionEvent>> LoginMetrics(string account, string region, string wsid)
        {
            var errors = new List<SetupError>();
            List<CWConnectionEvent> ConEvents = new List<CWConnectionEvent>();
            try
            {
                using var client = await GetCloudWatchClient(account, region);
                int Retries = 1;
                // Up to four attempts; each throttled one sleeps a random 1 to 1999 ms times
                // Retries before the next.
                while (Retries < 5)
                {
                    try
                    {

                        var UserConnected = new List<Dimension>{
                  new Dimension
                  {
                    Name = "WorkspaceId",
                    Value = wsid
                   }
                };
                        var metric1 = new Metric()
                        {
                            Namespace = "AWS/WorkSpaces",
                            MetricName = "UserConnected",
                            Dimensions = UserConnected
                        };
                        // Minimum takes the lowest UserConnected value in each five-minute period,
                        // so a period with any zero reads as zero.
                        var metricStat1 = new MetricStat()
                        {
                            Period = 300,
                            Metric = metric1,
                            Stat = "Minimum"
                        };
                        var metricDataQuery1 = new MetricDataQuery()
                        {
                            Id = "connections",
                            ReturnData = true,
                            MetricStat = metricStat1
                        };
                        // TimestampDescending returns the newest points first, so the scan below
                        // walks backward in time.
                        var request = new GetMetricDataRequest()
                        {
                            ScanBy = Amazon.CloudWatch.ScanBy.TimestampDescending,
                            StartTimeUtc = DateTime.UtcNow.Subtract(TimeSpan.FromDays(7)),
                            EndTimeUtc = DateTime.UtcNow,
                            MetricDataQueries = new List<MetricDataQuery> { metricDataQuery1 },
                        };
                        var response = await client.GetMetricDataAsync(request);
                        if (response.MetricDataResults.Count != 0)
                        {
                            var valcount = response.MetricDataResults.FirstOrDefault().Values.Count;

                            int x = 0;
                            var ModVal = response.MetricDataResults.FirstOrDefault();
                            // val holds the state of the previous point and is seeded with the
                            // first value, so index 0 never counts as a change and x - 1 below is
                            // never negative.
                            double val = ModVal.Values.Any() ? ModVal.Values[0] : 0;
                            if (valcount != 0)
                            {
                                while (x <= valcount - 1)
                                {
                                    // A change is recorded with the timestamp of the newer point,
                                    // at x - 1. Example, values newest first [1, 1, 0, 0, 1]: val
                                    // starts at 1; at x = 2 the 0 differs and is below 1, so a
                                    // Login is added at Timestamps[1] and val becomes 0; at x = 4
                                    // the 1 differs, so a Disconnect is added at Timestamps[3] and
                                    // val becomes 1.
                                    if (ModVal.Values[x] != val)
                                    {
                                        // Because the scan runs backward, connected at the newer
                                        // point and not connected at the older one marks a login,
                                        // and the reverse marks a disconnect.
                                        if (ModVal.Values[x] < 1)
                                        {
                                            CWConnectionEvent e = new CWConnectionEvent() { EventType = "Login", EventTime = ModVal.Timestamps[x - 1] };
                                            ConEvents.Add(e);
                                            val = 0;
                                        }
                                        else
                                        {
                                            CWConnectionEvent e = new CWConnectionEvent() { EventType = "Disconnect", EventTime = ModVal.Timestamps[x - 1] };
                                            ConEvents.Add(e);
                                            val = 1;
                                        }
                                    }
                                    x++;
                                }
                            }
                            // Results were present, so the loop ends after this pass even if the
                            // series held no values.
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // As in DirectoryMetrics, only messages containing Rate exceeded are
                        // retried; other errors are logged and end the loop, keeping the events
                        // already found.
                        if (e.Message.Contains("Rate exceeded"))
                        {
                            Thread.Sleep(new Random().Next(1, 2000) * Retries);
                            Retries += 1;
                            if (Retries > 3)
                            {
                                _amazonCoreService.WriteToFile("AWS API Rate Exceeded " + Retries.ToString() +  " " + DateTime.Now.ToString());
                                _loggingService.CreateLog("AWS API Rate Exceeded", "AmazonCloudWatchService", "LoginMetrics", LoggingSeverity.Medium, e);
                            }
                            continue;
                        }
                        _amazonCoreService.WriteToFile("CWS 547AWS API Not accepting requests " + e.Message +   " " + DateTime.Now.ToString());
                        _loggingService.CreateLog("API Not accepting requests", "AmazonCloudWatchService", "LoginMetrics", LoggingSeverity.Medium, e);
                        break;
                    }
                }

                // Sorting by EventTime descending puts the newest event first, whatever order the
                // transitions were found in.
                return ConEvents.OrderByDescending(x => x.EventTime).ToList();
            }
            catch (AmazonCloudWatchException ex)
            {
                var se = new SetupError() { Test = "CloudWatch API", Error = ex.Message };
                errors.Add(se);
            }
            // Reached after an AmazonCloudWatchException, returning the unsorted events gathered
            // so far.
            return ConEvents;
        }

        /// <summary>
        /// Runs a CloudWatch Logs Insights query over the given log group for the last seven days
        /// and maps up to 20 result rows for one workspace into logevent objects. It has no catch,
        /// so database, role, query or parsing errors reach the caller.
        /// </summary>
        public async Task<List<logevent>> GetWorkspaceLogEvents(string workspId, string account, string region, string logGroup)
        {
            // Standard retry mode with MaxErrorRetry 5 lets the Logs client retry throttled or
            // transient failures itself.
            var ClientConfig = new Amazon.CloudWatchLogs.AmazonCloudWatchLogsConfig()
            {
                RetryMode = Amazon.Runtime.RequestRetryMode.Standard,
                MaxErrorRetry = 5,
                RegionEndpoint = RegionEndpoint.GetBySystemName(region)
            };
            var cli = new Amazon.CloudWatchLogs.AmazonCloudWatchLogsClient(ClientConfig);
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                // Same account rule as GetCloudWatchClient: non-master accounts get an
                // assumed-role client. A missing account row throws here instead of falling back
                // to default credentials.
                if (!db.AWSAccounts.FirstOrDefault(x => x.AccountId == account).MasterAccount)
                {
                    var awsaccount = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
                    // get credentials for the account
                    var creds = await _amazonCoreService.AssumeRole(awsaccount.AccountId, awsaccount.RoleToAssum);
                    // get a CloudWatch Logs client based on the creds
                    cli = new Amazon.CloudWatchLogs.AmazonCloudWatchLogsClient(creds, ClientConfig);
                }
            }
            // Backslashes are escaped before quotes so the backslash added in front of each quote
            // is not doubled; for example a"b becomes a\"b and a\b becomes a\\b, which keeps the
            // id inside the quoted literal of the query.
            var safeWorkspId = workspId?.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // Selects the session fields, keeps rows whose detail.workspaceId equals the escaped
            // id, and caps the output at 20 rows; account and detail.workspaceId are selected but
            // not mapped below.
            string qs = @$"fields account, detail.workspaceId, detail.actionType, detail.clientIpAddress, detail.loginTime, detail.workspacesClientProductName, detail.clientPlatform, detail.clientVersion" +
                $" | filter detail.workspaceId = \"{safeWorkspId}\"" +
                $" | limit 20";
            // Insights takes start and end times as epoch milliseconds; the window is the last
            // seven days, and Limit 20 matches the limit in the query text.
            var request = new StartQueryRequest
            {
                Limit = 20,
                StartTime = DateTimeOffset.Now.AddDays(-7).ToUnixTimeMilliseconds(),
                EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                LogGroupName = logGroup,
                QueryString = qs

            };
            List<logevent> loglist = new List<logevent>();
            var logquery = await cli.StartQueryAsync(request);
            var getQueryResultRequest = new GetQueryResultsRequest();
            getQueryResultRequest.QueryId = logquery.QueryId;

            // StartQuery only schedules the query, so results must be fetched using its QueryId,
            // and the first fetch can still report Scheduled or Running.
            var getQueryResultResponse = await cli.GetQueryResultsAsync(getQueryResultRequest);
            int sleeptime = 100;
            // Polls every 100 ms while the query is scheduled or running, and stops once the
            // query reaches a final status.
            while (getQueryResultResponse.Status == Amazon.CloudWatchLogs.QueryStatus.Running || getQueryResultResponse.Status == Amazon.CloudWatchLogs.QueryStatus.Scheduled)
            {
                await Task.Delay(sleeptime);
                getQueryResultResponse = await cli.GetQueryResultsAsync(getQueryResultRequest);
            }

            // Results are read whatever final status the query reached.
            foreach (var rf in getQueryResultResponse.Results)
            {

                var item = new logevent();
                item.detail = new Detail();
                // Each row is a list of field and value pairs; the switch copies the six detail
                // fields it knows by name and ignores the rest.
                foreach (ResultField fd in rf)
                {
                    switch (fd.Field)
                    {
                        case "detail.clientIpAddress":
                            item.detail.clientIpAddress = fd.Value;
                            break;
                        case "detail.workspacesClientProductName":
                            item.detail.workspacesClientProductName = fd.Value;
                            break;
                        case "detail.loginTime":
                            // DateTime.Parse uses the current culture and throws on text it cannot
                            // read, which ends the whole method with an exception.
                            item.detail.loginTime = DateTime.Parse(fd.Value);
                            break;
                        case "detail.actionType":
                            item.detail.actionType = fd.Value;
                            break;
                        case "detail.clientPlatform":
                            item.detail.clientPlatform = fd.Value;
                            break;
                        case "detail.clientVersion":
                            item.detail.clientVersion = fd.Value;
                            break;

                    }

                }
                loglist.Add(item);
            }
            return loglist;
        }

        /// <summary>
        /// Renders a 14-day InSessionLatency graph for one workspace as a 750 by 250 PNG data URI.
        /// Unlike the directory version it uses string-only metric rows, sets no end and leaves the
        /// title empty.
        /// </summary>
        public async Task<string> WorkSpaceLatency(string account, string region, string wsid)
        {
            var errors = new List<SetupError>();
            try
            {
                using var client = await GetCloudWatchClient(account, region);
                var dimensions = new List<string> {
                      "AWS/WorkSpaces", "InSessionLatency", "WorkspaceId",  wsid
                };
                var widgetmetrics = new List<List<string>>();
                widgetmetrics.Add(dimensions);
                var latencyWidget = new LatencyWidget
                {
                    view = "timeSeries",
                    stacked = false,
                    metrics = widgetmetrics,
                    period = 300,
                    liveData = true,
                    width = 750,
                    height = 250,
                    start = "-P14D",
                    title = ""
                };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(latencyWidget);
                var metricImageRequest = new GetMetricWidgetImageRequest { MetricWidget = json };
                var response = await client.GetMetricWidgetImageAsync(metricImageRequest);
                var ms = new MemoryStream(response.MetricWidgetImage.ToArray());
                var ImageBase64 = Convert.ToBase64String(response.MetricWidgetImage.ToArray());
                return String.Format("data:image/png;base64,{0}", ImageBase64);
            }
            catch (AmazonCloudWatchException ex)
            {
                var se = new SetupError() { Test = "CloudWatch API", Error = ex.Message };
                errors.Add(se);
            }
            return "";
        }
        /// <summary>
        /// Produces a single-value image of SessionLaunchTime for one workspace:
        /// setPeriodToTimeRange folds the whole 14-day range into one period, so the image shows
        /// one number rather than a series, and singleValueFullPrecision false lets that number be
        /// rounded for display.
        /// </summary>
        public async Task<string> WorkSpaceLaunchTime(string account, string region, string wsid)
        {
            var errors = new List<SetupError>();
            try
            {
                using var client = await GetCloudWatchClient(account, region);
                var dimensions = new List<string> {
                      "AWS/WorkSpaces", "SessionLaunchTime", "WorkspaceId",  wsid
                 };
                var widgetmetrics = new List<List<string>>() { dimensions };

                var launchWidget = new LaunchWidget
                {
                    view = "singleValue",
                    stacked = false,
                    metrics = widgetmetrics,
                    period = 300,
                    singleValueFullPrecision = false,
                    setPeriodToTimeRange = true,
                    liveData = true,
                    width = 750,
                    height = 250,
                    start = "-P14D",
                    title = ""
                };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(launchWidget);
                var metricImageRequest = new GetMetricWidgetImageRequest { MetricWidget = json };
                var response = await client.GetMetricWidgetImageAsync(metricImageRequest);
                var ms = new MemoryStream(response.MetricWidgetImage.ToArray());
                var ImageBase64 = Convert.ToBase64String(response.MetricWidgetImage.ToArray());
                // Returns the data URI; an AmazonCloudWatchException gives an empty string
                // instead, which callers can treat as no image.
                return String.Format("data:image/png;base64,{0}", ImageBase64);
            }
            catch (AmazonCloudWatchException ex)
            {
                var se = new SetupError() { Test = "CloudWatch API", Error = ex.Message };
                errors.Add(se);
            }
            return "";
        }

    }
}
