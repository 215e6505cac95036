/*
 * Keeps a database of web-portal usage in step with AWS: portals are pulled from the WorkSpaces
 * Web API, per-line JSON event logs are read from the configured S3 buckets, and both are stored
 * through Entity Framework. ConsumeBucketData drives the import: it refreshes portals first, then
 * lists every object in each configured bucket and hands each one to ProcessFileAsync, which needs
 * the portal rows to resolve each event's portal. The remaining public methods read the stored
 * logs back as counts, filtered lists, pages, top domains and monthly session hours. Each public
 * method opens its own context from the factory and disposes it when done, so no tracking state is
 * shared between calls.
 */
using Amazon.WorkSpacesWeb;
using Amazon.WorkSpacesWeb.Model;
using Microsoft.EntityFrameworkCore;
using Models.Dto;
using Microsoft.Data.SqlClient;
using Models.Context;
using Models.Filtering;
using Models.Pagination;
using Newtonsoft.Json.Linq;
using Services.AmazonWsm;
using Models;

namespace Services
{
    public class WorkspacesWebService : IWorkspacesWebService
    {
        /// <summary>
        /// Used here only to write the error line when a portal refresh fails.
        /// </summary>
        private readonly IAmazonCoreService _amazonCoreService;
        /// <summary>
        /// Supplies an S3 client for a given account and region; each client is disposed after its
        /// bucket has been read.
        /// </summary>
        private readonly IAmazonS3Service _amazonS3Service;
        /// <summary>
        /// Every method gets a fresh short-lived context from this factory, except
        /// ProcessFileAsync, which receives its caller's context and so shares its change tracker.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;

        public WorkspacesWebService(
            IDbContextFactory<WsmContext> contextFactory,
            IAmazonS3Service amazonS3Service,
            IAmazonCoreService amazonCoreService)
        {
            _contextFactory = contextFactory;
            _amazonS3Service = amazonS3Service;
            _amazonCoreService = amazonCoreService;
        }

        /// <summary>
        /// Counts today's StartSession rows whose user name has no EndSession row dated today. The
        /// check is per user, not per session: a user with two starts and no end today adds 2,
        /// while a user with a start at 09:00 and an end at 08:00 adds 0. "Today" is the server's
        /// local date.
        /// </summary>
        public async Task<int> ActiveSessionCount()
        {
            using var db = _contextFactory.CreateDbContext();

            var today = DateTime.Today;

            var activeSessionCount = await db.WorkspacesWebLogs
                .CountAsync(x => x.Timestamp.Date == today &&
                                 x.EventType == "StartSession" &&
                                 !db.WorkspacesWebLogs.Any(y => y.Timestamp.Date == today &&
                                                                y.EventType == "EndSession" &&
                                                                y.UserName == x.UserName));

            return activeSessionCount;
        }

        /// <summary>
        /// Inserts the given configuration and returns the same instance, whose store-generated key
        /// values are set by SaveChangesAsync.
        /// </summary>
        public async Task<WorkspacesWebConfiguration> AddWorkspacesWebConfiguration(
            WorkspacesWebConfiguration request)
        {
            using var db = _contextFactory.CreateDbContext();

            await db.WorkspacesWebConfigurations.AddAsync(request);
            await db.SaveChangesAsync();

            return request;
        }

        public async Task ConsumeBucketData()
        {
            // Portals are refreshed first, because ProcessFileAsync looks up each event's portal
            // by ARN among the stored portal rows and fails the file when none matches.
            await UpdatePortalData();

            // This one context is passed to every ProcessFileAsync call, which is why that method
            // clears the change tracker after a failed file.
            using var db = _contextFactory.CreateDbContext();
            
            var bucketConfigs = await db.WorkspacesWebConfigurations.ToListAsync();

            foreach (var bucketConfig in bucketConfigs)
            {
                try
                {
                    // An empty prefix lists every object in the bucket.
                    var listRequest = new Amazon.S3.Model.ListObjectsV2Request
                    {
                        BucketName = bucketConfig.BucketName,
                        Prefix = ""
                    };

                    // Each bucket gets its own client for its account and region, disposed when
                    // this iteration ends.
                    using var s3Client = await _amazonS3Service.GetS3Client(bucketConfig.Account, bucketConfig.Region);

                    Amazon.S3.Model.ListObjectsV2Response listResponse;
                    
                    // S3 returns the listing in pages; the continuation token from each response
                    // is set on the request until IsTruncated is no longer true. An exception
                    // during listing ends this bucket's loop, and the catches below let the next
                    // bucket proceed.
                    do
                    {
                        listResponse = await s3Client.ListObjectsV2Async(listRequest);

                        foreach (var s3Object in listResponse.S3Objects)
                        {
                            // Files are processed one at a time; ProcessFileAsync catches its own
                            // errors, so a bad file does not stop the listing.
                            await ProcessFileAsync(db, s3Object.Key, bucketConfig.BucketName, s3Client);
                        }

                        listRequest.ContinuationToken = listResponse.NextContinuationToken;
                    } while (listResponse.IsTruncated == true);
                }
                catch (Amazon.S3.AmazonS3Exception e)
                {
                    Console.WriteLine("Error encountered on server. Message:'{0}' when reading object list", e.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Unknown error encountered. Message:'{0}' when reading object list", e.Message);
                }
            }
        }
        
        /// <summary>
        /// Counts StartSession events per portal over whole days. The range is half-open: with
        /// DateFrom 1 March and DateTo 3 March, events from 1 March 00:00 up to but not including 4
        /// March 00:00 are counted. The key is the portal id, the value the number of starts.
        /// </summary>
        public async Task<Dictionary<int, int>> FetchSessionsPerPortal(WorkspacesWebLogRequest request)
        {
            using var db = _contextFactory.CreateDbContext();

            // The ! operators only quiet the compiler; a null DateFrom or DateTo throws
            // InvalidOperationException from Value.
            var dateFrom = request.DateFrom!.Value.Date;
            var dateTo = request.DateTo!.Value.Date.AddDays(1);

            var activeSessionsPerPortal = await db.WorkspacesWebLogs
                .Where(log => log.EventType == "StartSession" &&
                              log.Timestamp >= dateFrom &&
                              log.Timestamp < dateTo)
                .GroupBy(log => log.PortalId)
                .Select(group => new
                {
                    PortalId = group.Key, Count = group.Count()
                }).ToDictionaryAsync(g => g.PortalId!.Value, g => g.Count);

            return activeSessionsPerPortal;
        }
        
        /// <summary>
        /// Returns one page of logs within the day range, newest first, together with the count of
        /// all matching rows before paging.
        /// </summary>
        public async Task<WsmPaginatedResponse<WorkspacesWebLog>> FetchWorkspaceWebLogData(WorkspacesWebLogRequest request)
        {
            var response = new WsmPaginatedResponse<WorkspacesWebLog>();
            using var db = _contextFactory.CreateDbContext();

            
            var dateFrom = request.DateFrom.Value.Date;
            // Both bounds are compared on the date part only, so every event on DateTo is included
            // whatever its time.
            var dateTo = request.DateTo.Value.Date;
            var query = db.WorkspacesWebLogs
                .Where(x => x.Timestamp.Date >= dateFrom && x.Timestamp.Date <= dateTo);

            if (!string.IsNullOrEmpty(request.Username))
            {
                // Username and EventType are substring matches, not equality: "Start" also matches
                // "StartSession".
                query = query.Where(x => x.UserName.Contains(request.Username));
            }
            
            if (!string.IsNullOrEmpty(request.EventType))
            {
                query = query.Where(x => x.EventType.Contains(request.EventType));
            }

            // The total is counted on the filtered query before Skip and Take, so it reflects all
            // matches, not just this page.
            response.TotalRecords = query.Count();
            // Page is 1-based: with Page 3 and PageSize 20, rows 41 to 60 of the ordered result
            // are returned.
            response.Result = await query.OrderByDescending(x => x.Timestamp)
                .Skip((request.Page!.Value - 1) * request.PageSize).Take(request.PageSize)
                .ToListAsync();

            return response;
        }
        
        /// <summary>
        /// Returns all matching logs, newest first, with no paging. Each optional field in the
        /// request adds one more Where, so the filters combine with AND.
        /// </summary>
        public async Task<List<WorkspacesWebLog>> FetchWorkspaceWebLogs(WorkspacesWebLogRequest request)
        {
            using var db = _contextFactory.CreateDbContext();

            var dateFrom = request.DateFrom!.Value.Date;
            var dateTo = request.DateTo!.Value.Date;
            
            var query = db.WorkspacesWebLogs
                .Where(x => x.Timestamp.Date >= dateFrom && x.Timestamp.Date <= dateTo);

            if (!string.IsNullOrEmpty(request.Username))
            {
                query = query.Where(x => x.UserName.Contains(request.Username));
            }

            if (request.UserId != null)
            {
                // UserId is compared with PortalUserId, the user row id that ProcessFileAsync sets
                // on each event.
                query = query.Where(x => x.PortalUserId == request.UserId.Value);
            }

            if (request.PortalId != null)
            {
                query = query.Where(x => x.PortalId == request.PortalId.Value);
            }
            
            if (!string.IsNullOrEmpty(request.EventType))
            {
                query = query.Where(x => x.EventType.Contains(request.EventType));
            }

            // The active filter repeats the rule of ActiveSessionCount and is added on top of the
            // date range, so it returns rows only when that range includes today.
            if (request.IsActive)
            {
                var today = DateTime.Today;

                query = query.Where(x => x.Timestamp.Date == today &&
                                         x.EventType == "StartSession" &&
                                         !db.WorkspacesWebLogs.Any(y => y.Timestamp.Date == today &&
                                                                        y.EventType == "EndSession" &&
                                                                        y.UserName == x.UserName));
            }

            var result = await query.OrderByDescending(x => x.Timestamp).ToListAsync();

            return result;
        }

        /// <summary>
        /// Returns the ten most visited domains among VisitPage events in the day range, with visit
        /// counts in descending order.
        /// </summary>
        public List<UrlVisitCount> FetchWorkspaceWebLogSites(WorkspacesWebLogRequest request)
        {
            using var db = _contextFactory.CreateDbContext();

            var dateFrom = request.DateFrom!.Value.Date;
            var dateTo = request.DateTo!.Value.Date.AddDays(1);
            
            // Rows are loaded into memory because ExtractDomain cannot be translated to SQL. Since
            // the upper bound is the next midnight and the check is exclusive, an event at exactly
            // that instant is not included.
            var logs = db.WorkspacesWebLogs
                .Where(log => log.EventType == "VisitPage" && 
                              log.Timestamp >= dateFrom && log.Timestamp < dateTo)
                .ToList();

            var groupedUrls = logs
                .Select(log => new { log, domain = ExtractDomain(log.Url) })
                .GroupBy(a => a.domain)
                .Select(urlGroup => new UrlVisitCount
                {
                    Url = urlGroup.Key,
                    Count = urlGroup.Count()
                })
                .OrderByDescending(x => x.Count)
                .Take(10)
                .ToList();

            return groupedUrls;
        }
        
        /// <summary>
        /// Runs a raw SQL batch that pairs each StartSession in the range with an end, sums session
        /// hours per portal, user and calendar month, and reports how far each total goes over the
        /// threshold. Result columns are mapped to WorkspacesWebCosting by name.
        /// </summary>
        public async Task<List<WorkspacesWebCosting>> FetchWorkspaceWebSessionData(DateTime startDate,
            DateTime endDate,
            int threshold)
        {
            var startDateParam = new SqlParameter("@StartDate", startDate);
            // The end date is pushed forward one day so that sessions on the last selected day are
            // counted. The SQL BETWEEN check is inclusive, so the first instant of the next day
            // is still included.
            var endDateParam = new SqlParameter("@EndDate", endDate.AddDays(1));
            var thresholdParam = new SqlParameter("@Threshold", threshold);
            // MaxDuration caps the DATEDIFF HOUR window when searching for a matching EndSession;
            // a start with no end inside it is given a fixed eight-hour length in the SQL below.
            var maxDurationParam = new SqlParameter("@MaxDuration", 10);

            using var db = _contextFactory.CreateDbContext();

            // Each start takes the earliest later EndSession of the same user. Durations are whole
            // minutes over 60: a start at 09:00 ended at 11:30 gives 150 / 60 = 2.5 hours. With a
            // threshold of 40 and a monthly total of 45.5, HoursOverThreshold is 5.5; totals at or
            // under 40 give 0. Sessions count toward the month of their start date.
            var sql = @"
                    -- Temporary table to store session durations
                    CREATE TABLE #SessionDurations (
                        UserName NVARCHAR(255),
                        SessionDate DATE,
                        SessionDurationInHours DECIMAL(18, 2),
                        PortalId INT
                    );

                    -- Common table expression to pair start and end sessions correctly
                    WITH PairedSessions AS (
                        SELECT 
                            StartSession.UserName,
                            StartSession.Timestamp AS StartTimestamp,
                            COALESCE(
                                (
                                    SELECT MIN(EndSession.Timestamp)
                                    FROM [dbo].[WorkspacesWebLogs] AS EndSession
                                    WHERE 
                                        EndSession.UserName = StartSession.UserName
                                        AND EndSession.EventType = 'EndSession'
                                        AND EndSession.Timestamp > StartSession.Timestamp
                                        AND DATEDIFF(HOUR, StartSession.Timestamp, EndSession.Timestamp) <= @MaxDuration
                                ),
                                DATEADD(HOUR, 8, StartSession.Timestamp) -- Add 8 hours if no matching EndSession found within 10 hours
                            ) AS EndTimestamp,
                            StartSession.PortalId
                        FROM 
                            [dbo].[WorkspacesWebLogs] AS StartSession
                        WHERE 
                            StartSession.EventType = 'StartSession'
                            AND StartSession.Timestamp BETWEEN @StartDate AND @EndDate
                    )

                    -- Insert session durations into the temporary table
                    INSERT INTO #SessionDurations (UserName, SessionDate, SessionDurationInHours, PortalId)
                    SELECT 
                        UserName,
                        CAST(StartTimestamp AS DATE) AS SessionDate,
                        DATEDIFF(MINUTE, StartTimestamp, EndTimestamp) / 60.0 AS SessionDurationInHours,
                        PortalId
                    FROM 
                        PairedSessions
                    WHERE 
                        EndTimestamp >= @StartDate;

                    -- Calculate total hours per user per month and determine if they exceeded the threshold
                    SELECT 
                        UserName,
                        DATEPART(YEAR, SessionDate) AS Year,
                        DATEPART(MONTH, SessionDate) AS Month,
                        SUM(SessionDurationInHours) AS TotalHours,
                        CASE 
                            WHEN SUM(SessionDurationInHours) > @Threshold THEN SUM(SessionDurationInHours) - @Threshold
                            ELSE 0
                        END AS HoursOverThreshold,
                        PortalId
                    FROM 
                        #SessionDurations
                    GROUP BY 
                        PortalId, UserName, DATEPART(YEAR, SessionDate), DATEPART(MONTH, SessionDate)
                    ORDER BY 
                        UserName, Year, Month;

                    -- Drop the temporary table
                    DROP TABLE #SessionDurations;
                ";
            
            // Parameters are passed as SqlParameter objects, so the dates and numbers are sent as
            // values rather than spliced into the SQL text.
            return await db.Database.SqlQueryRaw<WorkspacesWebCosting>(sql, startDateParam,
                    endDateParam, thresholdParam, maxDurationParam)
                .ToListAsync();
        }

        /// <summary>
        /// Returns every configuration ordered by account.
        /// </summary>
        public async Task<List<WorkspacesWebConfiguration>> GetConfigurations()
        {
            using var db = _contextFactory.CreateDbContext();

            return await db.WorkspacesWebConfigurations
                .OrderBy(x => x.Account).ToListAsync();
        }

        /// <summary>
        /// Returns the 25 most recent log rows across all users and portals.
        /// </summary>
        public async Task<List<WorkspacesWebLog>> GetLatestLogs()
        {
            using var db = _contextFactory.CreateDbContext();

            return await db.WorkspacesWebLogs
                .OrderByDescending(x => x.Timestamp).Take(25).ToListAsync();
        }
        
        /// <summary>
        /// Portals come with their Price navigation loaded, ordered by display name.
        /// </summary>
        public async Task<List<WorkspacesWebPortal>> GetPortals()
        {
            using var db = _contextFactory.CreateDbContext();
            
            return await db.WorkspacesWebPortals
                .Include(x => x.Price)
                .OrderBy(x => x.DisplayName).ToListAsync();
        }

        /// <summary>
        /// Returns null when no user has the given id.
        /// </summary>
        public async Task<WorkspacesWebUser> GetUser(int id)
        {
            using var db = _contextFactory.CreateDbContext();

            return await db.WorkspacesWebUser.FirstOrDefaultAsync(x => x.Id == id);
        }

        /// <summary>
        /// Orders by first name, then surname, then user name as tie-breakers.
        /// </summary>
        public async Task<List<WorkspacesWebUser>> GetUsers()
        {
            using var db = _contextFactory.CreateDbContext();

            return await db.WorkspacesWebUser
                .OrderBy(x => x.Firstname).ThenBy(x => x.Surname).ThenBy(x => x.Username)
                .ToListAsync();
        }
        
        public async Task<int> PortalCount()
        {
            using var db = _contextFactory.CreateDbContext();

            var portalCount = await db.WorkspacesWebPortals.CountAsync();
            
            return portalCount;
        }

        /// <summary>
        /// The passed entity is attached as Modified, so every mapped column is written from its
        /// values, not just changed ones; it must carry the id of an existing row, or
        /// SaveChangesAsync finds nothing to update and throws.
        /// </summary>
        public async Task<WorkspacesWebUser> UpdateUser(WorkspacesWebUser request)
        {
            using var db = _contextFactory.CreateDbContext();

            db.Entry(request).State = EntityState.Modified;
            await db.SaveChangesAsync();

            return request;
        }

        public async Task<int> UserCount()
        {
            using var db = _contextFactory.CreateDbContext();

            var userCount = await db.WorkspacesWebUser.CountAsync();

            return userCount;
        }

        private string ExtractDomain(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }

            try
            {
                var uri = new Uri(url);
                var host = uri.Host;
                return host.StartsWith("www.") ? host.Substring(4) : host;
            }
            catch (UriFormatException)
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Imports one S3 object as log rows. Every line is a JSON event whose timestamp is
        /// converted, details copied, and portal and user resolved; all rows are saved together at
        /// the end. Any failure is written to the console and the file is skipped.
        /// </summary>
        private async Task ProcessFileAsync(WsmContext db, string bucketKey, string bucketName,
            Amazon.S3.AmazonS3Client s3Client)
        {
            var portals = new List<WorkspacesWebPortal>();
            var userEvents = new List<WorkspacesWebLog>();

            try
            {
                // The last 36 characters of the key, the length of a hyphenated GUID, identify the
                // file. A shorter key or a tail that is not a GUID throws and lands in the general
                // catch.
                var bucketFileIdentifier = Guid.Parse(bucketKey.Substring(bucketKey.Length - 36));
                
                // All portals are loaded once per file for the ARN lookups below.
                portals = db.WorkspacesWebPortals.ToList();

                // Check if the file has already been processed
                if (await db.WorkspacesWebLogs.AnyAsync(x => x.BucketFileIdentifier == bucketFileIdentifier))
                {
                    // A file whose identifier already appears on any log row is skipped, so
                    // re-running the import does not store its events twice.
                    return;
                }

                var getObjectRequest = new Amazon.S3.Model.GetObjectRequest
                {
                    BucketName = bucketName,
                    Key = bucketKey
                };

                using var response = await s3Client.GetObjectAsync(getObjectRequest);
                using var responseStream = response.ResponseStream;
                using var reader = new StreamReader(responseStream);
                // The whole object is read into memory before splitting.
                var content = await reader.ReadToEndAsync();
                // Lines are split on every newline style. Each line must hold a complete JSON
                // object; empty lines, such as one left by a trailing newline, are dropped.
                var lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    var json = JObject.Parse(line);

                    // Convert timestamp to SQL datetime
                    var timestamp = json["timestamp"]?.ToString();
                    // The timestamp field holds Unix milliseconds; a missing field leaves
                    // timestamp null and long.Parse throws, failing the whole file.
                    var unixTimeStampLong = long.Parse(timestamp!);
                    var dateTimeOffset = DateTimeOffset.FromUnixTimeMilliseconds(unixTimeStampLong);
                    // The offset from FromUnixTimeMilliseconds is UTC, so 0 becomes "1970-01-01
                    // 00:00:00"; the string is written back into the JSON so ToObject converts it
                    // instead of the raw number.
                    var sqlTimestamp = dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss");
                    json["timestamp"] = sqlTimestamp;

                    var userEvent = json.ToObject<WorkspacesWebLog>();
                    // Title and Url come from the nested details object; events without one keep
                    // whatever ToObject set.
                    if (json["details"] is JObject details)
                    {
                        userEvent!.Title = details.Value<string>("title");
                        userEvent.Url = details.Value<string>("url");
                    }

                    userEvent.BucketFileIdentifier = bucketFileIdentifier;
                    userEvents.Add(userEvent!);
                }

                // Portals and users are resolved only after every line has parsed, so a parse
                // error fails the file before any user row is created.
                foreach (var userEvent in userEvents)
                {
                    var portal = portals.FirstOrDefault(x => x.Arn == userEvent.PortalArn);
                    // An event whose PortalArn matches no stored portal makes portal null and
                    // throws here, failing the file.
                    userEvent.PortalId = portal!.Id;

                    var user = await db.WorkspacesWebUser.FirstOrDefaultAsync(x => x.Username == userEvent.UserName);

                    if (user == null)
                    {
                        user = new WorkspacesWebUser
                        {
                            Username = userEvent.UserName
                        };
                        db.WorkspacesWebUser.Add(user);
                        // A new user is saved straight away so its generated Id can be set on the
                        // event; users saved this way stay in the database even if the file fails
                        // later.
                        await db.SaveChangesAsync();
                    }

                    userEvent.PortalUserId = user.Id;
                }

                // Events are added in one batch and saved once, so the file's rows are stored
                // together or, on a save error, not at all.
                db.WorkspacesWebLogs.AddRange(userEvents);
                await db.SaveChangesAsync();
            }
            catch (Amazon.S3.AmazonS3Exception e)
            {
                Console.WriteLine("Error encountered on server. Message:'{0}' when reading object {1}", e.Message,
                    bucketKey);
            }
            catch (Exception e)
            {
                // The context is shared across files, so entities still tracked from this failed
                // file are dropped here; otherwise the next file's SaveChangesAsync would try to
                // save them again.
                db.ChangeTracker.Clear();
                Console.WriteLine("Unknown error encountered. Message:'{0}' when reading object {1}", e.Message,
                    bucketKey);
            }
        }

        /// <summary>
        /// Brings the stored portals in line with AWS for every distinct account and region found
        /// in the configurations. Each portal gets an instance price row for its region and
        /// instance type, created when missing, and is then added or updated by ARN.
        /// </summary>
        private async Task UpdatePortalData()
        {
            using var db = _contextFactory.CreateDbContext();

            // GroupBy and Distinct both collapse duplicate account-region pairs, so each pair is
            // queried once.
            var configurations = db.WorkspacesWebConfigurations
                .GroupBy(g => new { g.Account, g.Region })
                .Select(x => new { Account = x.Key.Account, Region = x.Key.Region }).Distinct().ToList();

            foreach (var setting in configurations)
            {
                try
                {
                    // The client is built from the region alone; the account is only recorded on
                    // newly added portals.
                    using var client = new AmazonWorkSpacesWebClient(Amazon.RegionEndpoint.GetBySystemName(setting.Region));
                    var portalsRequest = new ListPortalsRequest { MaxResults = 50 };
                    // One ListPortals call is made per pair, asking for at most 50 portals, and no
                    // next token is followed.
                    var portalResponse = await client.ListPortalsAsync(portalsRequest);

                    foreach (var portal in portalResponse.Portals)
                    {
                        var instancePrice = await db.WorkspacesWebInstancePrices.FirstOrDefaultAsync(x =>
                            x.Region == setting.Region &&
                            x.InstanceType == portal.InstanceType.Value);

                        if (instancePrice is null)
                        {
                            instancePrice = new WorkspacesWebInstancePrice
                            {
                                Region = setting.Region,
                                InstanceType = portal.InstanceType.Value
                            };

                            await db.WorkspacesWebInstancePrices.AddAsync(instancePrice);

                            // Saved straight away so the generated Id is available for the portal
                            // row below.
                            await db.SaveChangesAsync();
                        }

                        var data = await db.WorkspacesWebPortals.FirstOrDefaultAsync(x => x.Arn == portal.PortalArn);

                        // New portals get the full set of fields; existing ones only have their
                        // settings ARNs, session limit and price link updated, so their display
                        // name, status and endpoint keep their first stored values.
                        if (data == null)
                        {
                            var portalWsw = new WorkspacesWebPortal
                            {
                                Arn = portal.PortalArn,
                                EndPoint = portal.PortalEndpoint,
                                Status = portal.PortalStatus,
                                UserSettingsArn = portal.UserSettingsArn,
                                DisplayName = portal.DisplayName,
                                InstanceType = portal.InstanceType,
                                AwsAccount = setting.Account,
                                Region = setting.Region,
                                InstancePriceId = instancePrice!.Id
                            };

                            db.WorkspacesWebPortals.Add(portalWsw);
                        }
                        else
                        {
                            data.IpAccessSettingsArn = portal.IpAccessSettingsArn;
                            data.MaxConcurrentSessions = portal.MaxConcurrentSessions;
                            data.NetworkSettingsArn = portal.NetworkSettingsArn;
                            data.TrustStoreArn = portal.TrustStoreArn;
                            data.InstancePriceId = instancePrice.Id;
                        }

                        // Saving after each portal keeps earlier portals stored if a later one
                        // throws; the catch then ends this pair and the next pair is tried.
                        await db.SaveChangesAsync();
                    }
                }
                catch (Exception e)
                {
                    // Failures go to the file log with a local timestamp, not to the console as in
                    // the S3 code.
                    _amazonCoreService.WriteToFile(
                        $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - WWS188 - Error updating portals ({e.Message})");
                }
            }
        }
    }
}
