/*
 * Turns CloudWatch metric points and daily Cost Optimizer CSV reports into per-workspace usage and
 * cost records saved through the Entity Framework context. GetDataPoints fetches five-minute
 * maximum statistics for one workspace, GetSessionDataPoints orders them by time, GetUserSessions
 * folds that ordered series into per-session hour counts, and GetUserConnectedHours adds those
 * counts up. The session maths assumes 12 points per hour, which matches the 300-second period
 * requested. ImportCostOptimiserDataFromS3 resolves the bucket, dry-run flag and object key, then
 * reads yesterday's report, falling back one more day when S3 says the object does not exist. It
 * prices each row from the WorkspaceCharges table, which GetChargeData refreshes from a remote
 * JSON list.
 */
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Newtonsoft.Json;
using System.Collections.Generic;


namespace Services.AmazonWsm
{
    public class AmazonCostOptimizerService : IAmazonCostOptimizerService
    {
        /// <summary>
        /// Writes log files and provides AddErrorHandling, which the CloudWatch methods and the
        /// outermost import catch use to record failures.
        /// </summary>
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly ILoggingService _loggingService;

        public AmazonCostOptimizerService(IAmazonCoreService awsCoreService, ILoggingService loggingService)
        {
            _amazonCoreService = awsCoreService;
            _loggingService = loggingService;
        }
        /// <summary>
        /// Requests the Maximum of the named metric for one workspace in 300-second buckets between
        /// the two times, so each returned point covers five minutes.
        /// </summary>
        public async Task<List<Datapoint>> GetDataPoints(AmazonCloudWatchClient client, DateTime starttime, DateTime endtime, string workspace, string metric)
        {
            var dimensions = new List<Dimension>() { new Dimension { Name = "WorkspaceId", Value = workspace } };

            var metricNew = new Metric
            {
                Namespace = "AWS/WorkSpaces",
                MetricName = "UserConnected",
                Dimensions = dimensions
            };

            var metricStat = new MetricStat
            {
                Period = 300,
                Metric = metricNew,
                Stat = "Maximum"
            };

            var dataQuery = new MetricDataQuery
            {
                Id = "statistic",
                ReturnData = true,
                MetricStat = metricStat
            };

            var request = new GetMetricStatisticsRequest
            {
                StartTimeUtc = starttime,
                EndTimeUtc = endtime,
                MetricName = metric,
                Namespace = "AWS/WorkSpaces",
                Period = 300,
                Statistics = new List<string>() { "Maximum" },
                Dimensions = dimensions
            };
            // Any failure is recorded and an empty list is returned, so a failed call looks the
            // same to the caller as a window with no data.
            try
            {
                var response = await client.GetMetricStatisticsAsync(request);

                return response.Datapoints;
            }
            catch (Exception ex)
            {
                await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonCostOptimizerService", "GetDataPoints", LoggingSeverity.Error, ex);

            }
            return new List<Datapoint>();
        }

        /// <summary>
        /// Sorts the points by Timestamp ascending. GetUserSessions reads the list position as
        /// consecutive five-minute slots, so it needs this order rather than the order the points
        /// arrived in.
        /// </summary>
        public List<Datapoint> GetSessionDataPoints(AmazonCloudWatchClient client, List<Datapoint> dataPoints)
        {
            var sessionPoints = new List<Datapoint>();
            return dataPoints.OrderBy(c => c.Timestamp).ToList();
        }
        /// <summary>
        /// Adds the session hour counts. An empty list gives 0, and in C#'s default unchecked
        /// context a total past int.MaxValue wraps around.
        /// </summary>
        public int GetUserConnectedHours(List<int> sessions)
        {
            var total = 0;
            foreach (var item in sessions)
            {
                total += item;
            }
            return total;
        }
        /// <summary>
        /// Walks the ordered points once, treating a Maximum of 1 as a connected slot and 0 as an
        /// idle slot. It records one hour count per closed session, rounded up per 12 slots.
        /// Outside ALWAYS_ON mode, the auto-stop hours are added when the session started after
        /// enough idle time, or when no previous entry exists. Any other Maximum value only
        /// advances the position.
        /// </summary>
        public async Task<List<int>> GetUserSessions(AmazonCloudWatchClient client, List<Datapoint> sessionPoints, string workspace, string mode, int autoStopminutes)
        {
            var list_user_sessions = new List<int>();
            bool sessionStarted = false;
            var count = 0;
            // Holds the number of idle slots seen before the current session began. It decides
            // whether the auto-stop cut-off had passed.
            var idleBeforeSession = 0;
            var sessionStart = 0;
            var sessionEnd = 0;
            var counter = 0;
            // Carries a session's slot total forward, so that a later short-gap session can be
            // merged into it.
            decimal prevsessiontotal = 0;

            // Integer division means 90 minutes gives 1 hour and anything under 60 gives 0.
            int autoStopHours = autoStopminutes / 60;

            int hours = 0;

            // The total point count, used to spot the final point so that a session still open at
            // the end is recorded.
            var num1 = sessionPoints.Count();

            try
            {
                foreach (var item in sessionPoints)
                {
                    // Connected slot. This branch either opens a session, closes one on the final
                    // point, or extends the current one.
                    if (item.Maximum == 1) // this is a datapoint where a user is connected
                    {
                        if (!sessionStarted) // Yet to start a session
                        {
                            sessionStarted = true;
                            // For the first session, this counts the idle slots from the start of
                            // the window. For later sessions, it includes the idle slot that
                            // closed the previous session, because that slot also increments
                            // count.
                            idleBeforeSession = count;
                            count = 0;
                            sessionStart = counter;
                            // sessionEnd is exclusive, so sessionEnd minus sessionStart is the
                            // number of connected slots so far.
                            sessionEnd = counter + 1;
                        }
                        else if (sessionStarted && counter == num1 - 1)
                        {
                            // On the last point sessionEnd still equals this index, so adding 1
                            // includes it. For example, a session from slot 100 to final slot 109
                            // gives ceil(10/12) = 1. Mode and auto-stop hours are not applied
                            // here. A session that only opens on the final point adds nothing.
                            hours = (int)Math.Ceiling((decimal)((sessionEnd + 1) - sessionStart) / 12);
                            list_user_sessions.Add(hours);
                        }
                        else // Session has NOT ended
                        {
                            count = 0;
                            sessionEnd = counter + 1;
                        }
                    }
                    else if (item.Maximum == 0 && sessionStarted) // no active user
                    {
                        // if session has ended
                        // do other math for hours
                        // save session hours 
                        decimal sessionTotal = sessionEnd - sessionStart;

                        // Rounds partial hours up. For example, 7 connected slots give ceil(7/12)
                        // = 1 and 13 slots give 2.
                        hours = (int)Math.Ceiling(sessionTotal / 12);

                        // The cut-off is measured in five-minute slots. With autoStopminutes 60,
                        // 12 or more idle slots count as a fresh start, and the session is
                        // recorded as hours plus autoStopHours. For example, 7 slots become 1 + 1
                        // = 2.
                        if (mode != "ALWAYS_ON" && idleBeforeSession >= autoStopminutes / 5)
                        {
                            //cut off time arrived
                            list_user_sessions.Add((hours) + autoStopHours);
                            prevsessiontotal = sessionTotal;
                        }
                        else if (mode != "ALWAYS_ON" && idleBeforeSession < autoStopminutes / 5)
                        {
                            //no cutt off time met and we are in nauto mode
                            if (list_user_sessions.LastOrDefault() == 0)
                            {
                                //last session terminated within nautiostop period
                                prevsessiontotal = sessionTotal;
                                // LastOrDefault is 0 on an empty list, so the first short-gap
                                // session in a series is recorded with auto-stop hours added.
                                list_user_sessions.Add((hours) + autoStopHours);
                            }
                            else
                            {
                                // If the last recorded entry is non-zero, no entry is added.
                                // Instead, this session's slots are added to the carried total, so
                                // that later merges keep growing it.
                                sessionTotal = sessionTotal + prevsessiontotal;

                                hours = (int)Math.Ceiling(sessionTotal / 12);

                                prevsessiontotal = sessionTotal;

                            }
                        }
                        else
                        {
                            // ALWAYS_ON sessions record only their rounded connected hours, with
                            // no auto-stop hours.
                            list_user_sessions.Add(hours);
                        }

                        // Closes the session so that the next connected slot opens a new one.
                        sessionStarted = false;
                        sessionEnd = 0;
                        sessionStart = 0;
                        // The slot that closed the session counts as the first idle slot before
                        // the next session.
                        count++;
                    }
                    else if (item.Maximum == 0 && !sessionStarted)
                    {
                        // Counts leading or between-session idle slots towards the next
                        // idleBeforeSession.
                        count++;
                    }
                    // The position index advances for every point, including points with
                    // unexpected Maximum values.
                    counter++;
                }
            }
            catch (Exception ex)
            {
                // The error is recorded and the sessions gathered up to the failing point are
                // still returned.
                await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonCostOptimizerService", "GetUserSessions", LoggingSeverity.Error, ex);

            }
            return list_user_sessions;

        }


        /// <summary>
        /// Starts from the portal-wide flag. An account's own flag replaces it only when that
        /// account has a cost bucket set. A null configuration throws, and the caller's outer catch
        /// handles that.
        /// </summary>
        private bool IsUsingCostOptimizer(PortalConfiguration configuration, AWSAccount awsAccount)
        {
            bool UsingCostOptimizer = configuration.CostOptimizer; //were we using it earlier?
            if (awsAccount != null && !string.IsNullOrEmpty(awsAccount.CostBucket))
            {
                //we have a location for co
                UsingCostOptimizer = awsAccount.CostOptimizer;
            }
            return UsingCostOptimizer;
        }
        /// <summary>
        /// Builds the report object name from region, account and directory. Versions 2.5, 2.6 and
        /// 2.6.5 place "dry-run" before "daily". Version 2.4 always uses the dry-run name without
        /// the account. Any other version, including null, keeps the default pattern.
        /// </summary>
        private string DetermineKeyName(bool dryRun, string version, string region, string account, string directory)
        {
            string keyName = dryRun ? $"{region}_{account}_{directory}_daily_dry-run.csv" : $"{region}_{account}_{directory}_daily.csv";

            switch (version)
            {
                case "2.4":
                    keyName = region + "_" + directory + "_dry-run_daily.csv";
                    break;

                case "2.5":
                    keyName = dryRun ? $"{region}_{account}_{directory}_dry-run_daily.csv" : $"{region}_{account}_{directory}_daily.csv";
                    break;

                case "2.6":
                    keyName = dryRun ? $"{region}_{account}_{directory}_dry-run_daily.csv" : $"{region}_{account}_{directory}_daily.csv";
                    break;

                case "2.6.5":
                    keyName = dryRun ? $"{region}_{account}_{directory}_dry-run_daily.csv" : $"{region}_{account}_{directory}_daily.csv";
                    break;
            }

            // If yesterday was the last day of its month, the key switches to the end-of-month
            // report. For example, "r_a_d_dry-run_daily.csv" becomes
            // "r_a_d_dry-run_end-of-month.csv". The Replace call changes every "daily" in the
            // name.
            int daysinmonth = DateTime.DaysInMonth(DateTime.Now.AddDays(-1).Year, DateTime.Now.AddDays(-1).Month);
            if (daysinmonth == DateTime.Now.AddDays(-1).Day)
            {
                keyName = keyName.Replace("daily", "end-of-month");
            }
            return keyName;
        }
        /// <summary>
        /// Downloads one report and converts each data row into a priced Hours record. S3 errors
        /// from GetObjectAsync are not caught here, and the caller relies on that to detect a
        /// missing file.
        /// </summary>
        private async Task<List<Hours>> ProcessCostOptimizerFile(string bucketName, string latestFile, string region,
                                                         string directory, string account, bool drymode, AmazonS3Client s3Client, WsmContext db)
        {
            var hoursList = new List<Hours>();
            _amazonCoreService.WriteToFile($"Reading Cost Optimizer File from {bucketName}/{latestFile}");
            _loggingService.CreateLog($"Reading Cost Optimizer File from {bucketName}/{latestFile}", "AmazonCostOptimizerService", "ProcessCostOptimizerFile", LoggingSeverity.Information, null);

            GetObjectRequest getObjectRequest = new GetObjectRequest
            {
                BucketName = bucketName,
                Key = latestFile
            };
            using (GetObjectResponse response = await s3Client.GetObjectAsync(getObjectRequest))

            using (Stream responseStream = response.ResponseStream)
            using (StreamReader reader = new StreamReader(responseStream))
            {
                var count = 0;
                // Loads all charge rows once so that each CSV line is priced in memory.
                var result = await db.WorkspaceCharges.ToListAsync();
                while (reader.ReadLine() is string line)
                {
                    if (count != 0)
                    {
                        try
                        {
                            // Each row is stamped with yesterday's date, even when the caller is
                            // reading the file from two days back.
                            var fileFetchedDate = DateTime.Now.AddDays(-1);
                            var WorkSpItem = await ExtractDataLineFromFile(line, region, directory, account, fileFetchedDate, db);
                            var listItem = WorkSpItem;
                            if (drymode)
                            {
                                // In dry mode the suggested mode change is overridden, so only
                                // InitialMode can select monthly pricing below.
                                listItem.NewMode = "No Change";
                            }

                            // Charges are matched on bundle only, taking the first row found. When
                            // nothing matches, the cost fields keep their defaults.
                            WorkspaceCharge charge_data = result.Where(x => x.Bundle == listItem.BundleType).FirstOrDefault();
                            if (charge_data != null)
                            {
                                listItem.HourlyCost = charge_data.Hourly;
                                listItem.InitialCost = charge_data.Initial;
                                listItem.MonthlyCost = charge_data.Monthly;
                            }

                            if (listItem.InitialMode == "ALWAYS_ON" || listItem.NewMode == "ALWAYS_ON")
                            {
                                listItem.TotalCost = listItem.MonthlyCost;
                            }
                            else
                            {
                                // Hourly billing: initial plus hourly times billable hours. For
                                // example, 5 + 0.3 × 40 = 17.
                                listItem.TotalCost = listItem.InitialCost + (listItem.HourlyCost * listItem.BillableHours);
                            }
                            hoursList.Add(listItem);
                        }
                        catch (Exception ex)
                        {
                            // A bad row is logged with its line index and skipped, and the
                            // remaining rows are still processed.
                            _amazonCoreService.WriteToFile($"AS3625 Error reading CO file {count} {ex.Message} {DateTime.Now.ToString()}");
                            _loggingService.CreateLog($"Error reading cost optimizer file {count}", "AmazonCostOptimizerService", "ProcessCostOptimizerFile", LoggingSeverity.Error, ex,LogSource.Internal);
                        }
                    }
                    count++;
                }


            }
            return hoursList;
        }
        /// <summary>
        /// Expects the columns in this order: workspace id, billable hours, usage threshold or
        /// "n/a", change reported, bundle, initial mode, new mode. A line with fewer than seven
        /// fields throws to the per-row catch in the caller.
        /// </summary>
        private async Task<Hours> ExtractDataLineFromFile(string line, string region, string directory, string account, DateTime dateFetched, WsmContext db)
        {
            var lineInfo = line.Split(',');
            String WorkSpId = lineInfo[0];
            // If the workspace is not stored under this directory, ws is null and building the
            // result throws. The row is then dropped by the caller's catch.
            DirectoryWorkspace ws = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == WorkSpId && x.DirectoryId == directory);

            var usageThreshold = 0;
            var billableHours = 0;
            if (lineInfo[2] != "n/a")
            {
                // A threshold value that is neither numeric nor "n/a" throws here, outside the try
                // below.
                usageThreshold = Convert.ToInt32(lineInfo[2]);
            }
            else
            {
                usageThreshold = 83;
            }
            try
            {
                if (lineInfo[1].Contains("."))
                {
                    // Decimal values are parsed as double and then rounded by Convert.ToInt32 to
                    // the nearest integer, with ties going to even. So 12.7 becomes 13, 12.5
                    // becomes 12 and 13.5 becomes 14.
                    var dbillableHours = Convert.ToDouble(lineInfo[1]);
                    billableHours = Convert.ToInt32(dbillableHours);
                }
                else
                {
                    billableHours = Convert.ToInt32(lineInfo[1]);
                }
            }
            catch (Exception ex)
            {
                // A billable-hours parse failure is recorded, and the row continues with 0
                // billable hours.
                await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonCostOptimizerService", "ExtractDataLineFromFile", LoggingSeverity.Error, ex);
            }
            return new Hours()
            {
                WorkspaceID = lineInfo[0],
                BillableHours = billableHours,
                UsageThreshold = usageThreshold,
                ChangeReported = lineInfo[3],
                BundleType = lineInfo[4],
                InitialMode = lineInfo[5],
                NewMode = lineInfo[6],
                DateFetched = dateFetched,
                Region = region,
                Directory = directory,
                WorkSpaceDirectoryId = ws.DirectoryWorkspaceId,
                AccountId = account

            };
        }

        /// <summary>
        /// Imports one directory's report per run. Returns early when the cost optimizer is off,
        /// and does not re-import a day already stored for this account and directory.
        /// </summary>
        public async Task ImportCostOptimiserDataFromS3(AmazonS3Client s3Client, string directory, string region, string account, WsmContext db)
        {
            try
            {
                var portalConfiguration = db.PortalConfiguration.FirstOrDefault();
                var awsAccount = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
                bool isUsingCostOptimizer = IsUsingCostOptimizer(portalConfiguration, awsAccount);
                if (!isUsingCostOptimizer)
                {
                    return;
                }
                DirectoryAccount directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directory);

                // Settings resolve in order of precedence: portal defaults, then the account when
                // it has a cost bucket, then the directory when it has its own bucket. Each
                // override replaces both the bucket and the dry-run flag.
                bool drymode = portalConfiguration.DryRun;
                string bucketName = portalConfiguration.CostBucket;
                if (awsAccount != null && !string.IsNullOrEmpty(awsAccount.CostBucket))
                {
                    bucketName = awsAccount.CostBucket;
                    drymode = awsAccount.DryRun;
                }
                if (directoryAccount != null && !string.IsNullOrEmpty(directoryAccount.COBucket))
                {
                    bucketName = directoryAccount.COBucket;
                    drymode = directoryAccount.DryRun;
                }


                // The key is computed once from yesterday's date, so the two-day fallback reuses
                // the same daily or end-of-month name.
                var keyName = DetermineKeyName(drymode, portalConfiguration.COVersion, region, account, directory);

                try
                {
                    DateTime now = DateTime.Now;
                    var firstCheckDate = now.AddDays(-1);


                    // Month and day are zero-padded, so month 3, day 9 gives ".../03/09/<key>".
                    string latestfile = $"{firstCheckDate.Year}/{firstCheckDate.Month.ToString("00")}/{firstCheckDate.Day.ToString("00")}/{keyName}";
                    var firstCheckFailed = false;

                    // Rows are stamped with yesterday's date, so any earlier import on the same
                    // day, including a fallback one, makes this check skip the download.
                    if (!await db.Hours.AnyAsync(x => x.AccountId == account && x.Directory == directory && x.DateFetched.Date == firstCheckDate.Date))
                    {
                        try
                        {

                            // Rows are only added to the context after the whole file has been
                            // parsed, so an S3 failure saves nothing.
                            var fileData = await ProcessCostOptimizerFile(bucketName, latestfile, region, directory, account,
                                                                          drymode, s3Client, db);
                            db.Hours.AddRange(fileData);
                            await db.SaveChangesAsync();
                        }
                        catch (AmazonS3Exception ex)
                        {
                            // Only a missing object triggers the fallback. Other S3 errors are
                            // logged and no retry is made.
                            if (ex.Message.Contains("does not exist"))
                            {
                                _amazonCoreService.WriteToFile("AS 3642 File Not Found, Will check previous day " + directory + " " + ex.Message + " " + DateTime.Now.ToString());
                                firstCheckFailed = true;
                                _loggingService.CreateLog($"File Not Found, checking previous day{directory}", "AmazonCostOptimizerService", "ImportCostOptimizer", LoggingSeverity.Error, ex);
                            }
                            else
                            {
                                _amazonCoreService.WriteToFile("Error getting CO file A4168 " + directory + " " + ex.Message + " " + DateTime.Now.ToString());
                                _loggingService.CreateLog($"Error getting CO file{directory}", "AmazonCostOptimizerService", "ImportCostOptimizer", LoggingSeverity.Error, ex);
                            }
                        }
                        catch (Exception ex)
                        {
                            _amazonCoreService.WriteToFile("Error getting CO file A4173 " + ex.Message + " " + DateTime.Now.ToString());
                            _loggingService.CreateLog($"Error getting CO file{directory}", "AmazonCostOptimizerService", "ImportCostOptimizer", LoggingSeverity.Error, ex);
                        }
                    }
                    
                    // The fallback attempt does not run the duplicate-day check and is tried only
                    // once. If it also fails, the failure is logged.
                    if (firstCheckFailed)
                    {
                        try
                        {
                            //go back 2 day
                            var secondCheckDate = DateTime.Now.AddDays(-2);
                            latestfile = $"{secondCheckDate.Year}/{secondCheckDate.Month.ToString("00")}/{secondCheckDate.Day.ToString("00")}/{keyName}";
                            var fileData = await ProcessCostOptimizerFile(bucketName, latestfile, region, directory, account,
                                                                          drymode, s3Client, db);
                            db.Hours.AddRange(fileData);
                            await db.SaveChangesAsync();
                        }
                        catch (AmazonS3Exception ex)
                        {
                            if (ex.Message.Contains("does not exist"))
                            {
                                _amazonCoreService.WriteToFile("AS4282 File Not Found, Will check previous day " + directory + " " + ex.Message + " " + DateTime.Now.ToString());
                                _loggingService.CreateLog($"File Not Found, checking previous day {directory}", "AmazonCostOptimizerService", "ImportCostOptimizerDataFromS3", LoggingSeverity.Error, ex);
                            }
                            else
                            {
                                _amazonCoreService.WriteToFile("AS4286 Error getting CO file " + directory + " " + ex.Message + " " + DateTime.Now.ToString());
                                _loggingService.CreateLog($"Error getting cost optimiser file {directory}", "AmazonCostOptimizerService", "ImportCostOptimizerDataFromS3", LoggingSeverity.Error, ex);
                            }
                        }
                        catch (Exception ex)
                        {
                            _amazonCoreService.WriteToFile("AS4291 Error getting CO file " + ex.Message + " " + DateTime.Now.ToString());
                            _loggingService.CreateLog($"Error getting CO file", "AmazonCostOptimizerService", "ImportCostOptimizerDataFromS3", LoggingSeverity.Error, ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _amazonCoreService.WriteToFile("AS4298 Error Reading Cost Optimizer File for " + directory + " " + ex.Message + " " + DateTime.Now.ToString());
                    _loggingService.CreateLog($"Error Reading Cost Optimizer File for {directory}", "AmazonCostOptimizerService", "ImportCostOptimizerDataFromS3", LoggingSeverity.Error, ex);
                }
            }
            catch (Exception ex)
            {
                await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonCostOptimizerService", "ImportCostOptmiserDataFromS3", LoggingSeverity.Error, ex);
            }
        }

        /// <summary>
        /// Fetches the charge list as JSON and upserts each entry into WorkspaceCharges, matching
        /// on region, bundle, root and user. A non-success status response changes nothing and logs
        /// nothing.
        /// </summary>
        public async Task GetChargeData(WsmContext db)
        {
            try
            {
                string appBaseUrl = "https://license.example/api/license/";
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri(appBaseUrl);
                    httpClient.DefaultRequestHeaders.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(
                        new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage result = await httpClient.GetAsync("GetChargeData?apiKey=YOUR_API_KEY");

                    if (result.IsSuccessStatusCode)
                    {
                        // A JSON null body makes charges null, so the Any call throws and the
                        // outer catch handles it.
                        var charges = JsonConvert.DeserializeObject<List<WorkspaceCharge>>(await result.Content.ReadAsStringAsync());

                        if (charges.Any())
                        {
                            foreach (var item in charges)
                            {
                                //Check for existing item
                                var temp_item = await db.WorkspaceCharges.FirstOrDefaultAsync(x => x.Region == item.Region
                                                  && x.Bundle == item.Bundle && x.Root == item.Root && x.User == item.User);
                                // Existing rows get their prices and threshold updated in place.
                                // Changes are saved after each item, so a failure partway through
                                // keeps the items already saved.
                                if (temp_item != null)
                                {
                                    //update
                                    temp_item.Monthly = item.Monthly;
                                    temp_item.Initial = item.Initial;
                                    temp_item.Hourly = item.Hourly; ;
                                    temp_item.UsageThreshold = item.UsageThreshold;
                                    await db.SaveChangesAsync();
                                }
                                else
                                {
                                    //save new
                                    item.ChargeeId = 0;
                                    db.WorkspaceCharges.Add(item);
                                    await db.SaveChangesAsync();
                                }
                            }
                            // Completion is logged only when the response contained at least one
                            // charge.
                            _amazonCoreService.WriteToFile("Get Charge Data Completed " + DateTime.Now.ToString());
                            _loggingService.CreateLog($"Get Charge Data Completed", "AmazonCostOptimizerService", "GetChargeData", LoggingSeverity.Information, null);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure, including network errors or bad JSON, is only logged, and existing
                // charges stay as they were.
                _amazonCoreService.WriteToFile("Error Charge Data " + ex.Message + " " + DateTime.Now.ToString());
                _loggingService.CreateLog($"Error Charge Data", "AmazonCostOptimizerService", "GetChargeData", LoggingSeverity.Error, ex);
            }
        }
    }
}
