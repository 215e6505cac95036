/*
 * Keeps portal data about AppStream in step with Active Directory and AWS. CreateAppStreamFiles
 * walks the members of the configured AD group and writes one CSV per user of their dynamic apps,
 * built from AppGroupUsers rows that SyncGroupMembers keeps aligned with each app's AD group.
 * UpdateFleets, UpdateFleetUsage and UpdateSessionData loop over accounts flagged for AppStream
 * and then over the AppStream regions, using GetAppStreamClient or an S3 client to store fleets,
 * capacity snapshots and daily session and app reports. Each method opens its own contexts from
 * the factory, and most failures are logged per user, page, row or region so the remaining work
 * still runs.
 */
using Amazon.S3;
using Microsoft.EntityFrameworkCore;
using Models;
using System.DirectoryServices.AccountManagement;
using System.Net.Sockets;
using System.Security;
using Models.Context;
using Models.Dto;
using Services.AmazonWsm;
using Amazon.S3.Model;
using System.Text;
using Amazon.S3.Util;
using Instance = Amazon.EC2.Model.Instance;
using LaunchTemplate = Amazon.EC2.Model.LaunchTemplate;
using Image = Amazon.EC2.Model.Image;
using Amazon.Runtime;
using Amazon.AppStream;
using Amazon.AppStream.Model;
using Fleet = Models.Fleet;
using Session = Models.Session;
using Amazon.CostExplorer.Model;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Holds no state of its own beyond the four injected services, so calls share nothing in
    /// memory; everything they exchange goes through the database.
    /// </summary>
    public class AmazonAppStreamService : IAmazonAppStreamService
    {


        /// <summary>
        /// Each public method creates short-lived contexts from this factory rather than holding
        /// one, and UpdateFleetsForAccount even opens a separate context per fleet.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IAmazonS3Service _amazonS3Service;
        private readonly ILoggingService _loggingService;
        public AmazonAppStreamService(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService, ILoggingService loggingService, IAmazonS3Service amazonS3Service)
        {
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
            _loggingService = loggingService;
            _amazonS3Service = amazonS3Service;
        }

        /* Creates <username>.csv files that define the dynamic apps that each user should have in AppStream */
        public async Task CreateAppStreamFiles()
        {

            /* If AppStream integration and Dynamic apps are enabled. 
             * Grab active directory users within the AppStream app group.
             * Loop through all users and define all dynamic apps that should be assigned to that user.
             *  "The logged-in AppStream user does require access to the AD attribute "adspath" to successfully map the entitled app group."
             * Loop through each user, and get a collection of the dynamic applications the user should have.
             *  Call CreateUserAppStreamAppCollectionCsv() which creates a csv file of all the users assigned applications named user.csv
             * 
             */

            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                try
                {

                    // With no configuration row this is null and the property reads on the next
                    // lines throw; the outer catch logs that and no files are written.
                    var configuration = (await db.PortalConfiguration.FirstOrDefaultAsync())!;
                    // All available apps are loaded once and searched in memory for every member,
                    // instead of querying per assignment.
                    List<AvailableApp> availableApps = await db.AvailableApps.ToListAsync();

                    // All three settings must hold; otherwise the method ends without touching AD
                    // or writing any file.
                    if (configuration.AppStream == true && configuration.DynamicApps == true && !string.IsNullOrEmpty(configuration.AppStreamAppGroup))
                    {
                        /* Configuration for AppStream and Dynamic Apps are both Enabled */
                        var appStreamAppGroup = configuration.AppStreamAppGroup!;
                        // Starts with a context for the current user's domain, used when the
                        // forest credentials or group context are not all set.
                        var context = new PrincipalContext(ContextType.Domain, Environment.UserDomainName);
                        if (!string.IsNullOrEmpty(configuration.ForestAccount) && !string.IsNullOrEmpty(configuration.ForestPassword) && !string.IsNullOrEmpty(configuration.AppStreamGrpContext))
                        {
                            // The default context is disposed before being replaced, and the using
                            // on the next statement then owns whichever context is finally chosen.
                            context.Dispose();
                            context = new PrincipalContext(ContextType.Domain, Environment.UserDomainName, configuration.AppStreamGrpContext, configuration.ForestAccount, configuration.ForestPasswordDecrypted);
                        }
                        // If the group is not found, FindByIdentity returns null and the member
                        // loop throws; the outer catch logs it and no files are written.
                        using var contextScope = context;
                        /* Check Active Directory for App groups */
                        using GroupPrincipal group = GroupPrincipal.FindByIdentity(context, appStreamAppGroup);


                        /* Loop through group members and create CSV for people with AppGroup access */
                        foreach (Principal member in group.GetMembers())
                        {
                            // A fresh list per member, so apps never carry over from one user's
                            // file to the next.
                            List<DynamicAppDetails> userDynamicAppCollection = new List<DynamicAppDetails>();
                            try
                            {
                                var domainsplit = member.Context.Name.Split('.');
                                var domain = domainsplit[0];
                                var username = domain + "\\" + member.SamAccountName;

                                // Matches on that exact stored string, so a user whose format
                                // differs finds no assignments and gets no file.
                                List<AppGroupUser> assignedApps = await db.AppGroupUsers.Where(x => x.UserName == username).ToListAsync();
                                // Ids start at 1 and advance only when an app is added, so they
                                // stay consecutive: with three assignments where the middle group
                                // has no dynamic app, the rows get Ids 1 and 2.
                                var i = 1;
                                foreach (AppGroupUser assignedApp in assignedApps)
                                {
                                    //looping through each assigned dynamic app. Finding the corresponding availableApp record for each. Getting the App name, Launch path, and Icon fields.
                                    AvailableApp? appDetails = availableApps.FirstOrDefault(x => (x.DynamicApp == true && x.GroupName == assignedApp.GroupName));
                                    // Assignments whose group has no available app marked
                                    // DynamicApp are skipped; when several apps share a group
                                    // name, only the first one found is used.
                                    if (appDetails != null)
                                    {
                                        DynamicAppDetails appStreamApp = new DynamicAppDetails()
                                        {
                                            Id = i,
                                            AppName = appDetails.AppName,
                                            LaunchPath = appDetails.LaunchPath,
                                            AppIconB64 = appDetails.AppIconB64
                                        };
                                        userDynamicAppCollection.Add(appStreamApp);
                                        i++;
                                    }
                                }

                                // Users with no matched apps get no new file, and nothing here
                                // removes a file written for them on an earlier run.
                                if (userDynamicAppCollection.Any())
                                {
                                    // The file name uses only the account name without the domain,
                                    // so the same account name in two domains maps to one file and
                                    // the later write replaces the earlier.
                                    var filename = member.SamAccountName + ".csv";
                                    // Runs synchronously and has its own catch, so file errors are
                                    // logged there and never reach the catch below.
                                    CreateUserAppStreamAppCollectionCsv(userDynamicAppCollection, filename, configuration);
                                }

                            }
                            catch (Exception error)
                            {
                                // Errors for one member are logged here and the loop moves on to
                                // the next member.
                                await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "CreateAppStreamFiles", LoggingSeverity.Error, error, "System");
                            }
                        }
                    }


                }
                catch (Exception error)
                {
                    await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "CreateAppStreamFiles", LoggingSeverity.Error, error, "System");
                }
            }

        }

        /// <summary>
        /// Writes one user's CSV into the configured folder, or into the fallback folder below when
        /// none is set.
        /// </summary>
        private void CreateUserAppStreamAppCollectionCsv(List<DynamicAppDetails> apps, string filename, PortalConfiguration configuration)
        {
            try
            {
                var path = configuration.DynAppPath;
                // An empty or missing DynAppPath falls back to this fixed folder.
                if (string.IsNullOrEmpty(path))
                {
                    path = "D:\\AppStreamApps";
                }
                // The folder and name are joined with a single backslash, so the folder setting is
                // expected without a trailing one.
                var file = path + "\\" + filename  ;
                var line = ConsolidatedApps(apps);



                // WriteAllText creates or overwrites the file; a folder that does not exist makes
                // it throw, which the catch logs.
                File.WriteAllText(file, line);

            }
            catch (Exception error)
            {
                // Errors go both to the core service's file log and to the logging service, and
                // are not rethrown, so the caller keeps processing other users.
                _amazonCoreService.WriteToFile("Error Creating AppStream Files " + error.Message + " " + DateTime.Now.ToString());
                _loggingService.CreateLog("Error Creating AppStream Files", "AmazonAppStreamService", "CreateUserAppStreamAppCollectionCsv", LoggingSeverity.Error, error, LogSource.WVDAPPS);

            }

        }

        /// <summary>
        /// Builds the CSV text as a header row followed by one comma-joined row per app, in list
        /// order; for example Id 1, name "Calc" and a launch path give "1,Calc,&lt;launch
        /// path&gt;,&lt;icon base64&gt;".
        /// </summary>
        private string ConsolidatedApps(List<DynamicAppDetails> apps)
        {
            // define csv header
            string[] headers = { "Id", "DisplayName", "LaunchPath", "IconData" };
            // One builder collects the whole file so the caller can write it in a single call.
            var sb = new StringBuilder();

            // append header
            sb.AppendLine(string.Join(",", headers));


            // append data
            foreach (var desktop in apps)
            {
                try
                {
                    // Fields are appended as they are, in the same order as the headers: Id, name,
                    // launch path, then icon data ending the line.
                    sb.Append(desktop.Id);
                    sb.Append(",");
                    sb.Append(desktop.AppName);
                    sb.Append(",");
                    sb.Append(desktop.LaunchPath);
                    sb.Append(",");
                    sb.AppendLine(desktop.AppIconB64);
                }
                catch { }
            }
            // With an empty list the output is just the header line, though the caller only calls
            // this with at least one app.
            string output = sb.ToString();
            return output;
        }


        //Appstream client
        private async Task<AmazonAppStreamClient> GetAppStreamClient(string accountId, string region)
        {
            // Standard retry mode with up to five retries per request applies to every call made
            // through the returned client.
            var clientConfig = new AmazonAppStreamConfig
            {
                RetryMode = RequestRetryMode.Standard,
                MaxErrorRetry = 5
            };

            // The region is a system name such as "us-east-1"; the same config is reused if the
            // client is rebuilt with assumed-role credentials.
            clientConfig.RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(region);

            // This client uses the SDK's default credentials and is the one returned for a master
            // account.
            AmazonAppStreamClient client = new AmazonAppStreamClient(clientConfig);

            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    // Looks the account up by id to decide which credentials to use.
                    var account = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == accountId);
                    // A null account throws here. The catch logs it and rethrows.
                    if (!account.MasterAccount)
                    {
                        // Reads the same account row again for its id and role to assume.
                        var account2 = (await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == accountId))!;
                        // A null result from AssumeRole becomes an exception, which the catch logs
                        // and rethrows.
                        var credentials = await _amazonCoreService.AssumeRole(account2.AccountId, account2.RoleToAssum) ?? throw new InvalidOperationException("Unable to assume role for account " + accountId);
                        // Non-master accounts get a client built from the assumed-role credentials
                        // with the same retry and region settings.
                        client = new AmazonAppStreamClient(credentials, clientConfig);
                    }
                }


            }
            catch (Exception error)
            {
                // Logged to both sinks and then rethrown, so callers such as RecordFleetUsage and
                // UpdateFleetsForAccount skip just that region.
                _amazonCoreService.WriteToFile("ASC649 Error gettings AS client  " + error.Message + " " + DateTime.Now.ToString());
                _loggingService.CreateLog("Error getting AS client", "AmazonAppStreamService", "GetAppStreamClient", LoggingSeverity.Error, error, LogSource.WVDAPPS);
                throw;
            }

            // Callers use this client for a single region and account.
            return client;
        }

        //Get the AS Fleets
        private async Task<List<Amazon.AppStream.Model.Fleet>> GetFleets(AmazonAppStreamClient client)
        {

            // Collects every page of fleets; whatever was added before an error is still returned.
            List<Amazon.AppStream.Model.Fleet> fleets = new List<Amazon.AppStream.Model.Fleet>();

            try
            {
                // The first request carries no token and returns the first page.
                var request = new DescribeFleetsRequest();

                try
                {
                    // If this first call fails, the list stays empty, which callers cannot tell
                    // apart from a region with no fleets.
                    DescribeFleetsResponse response = await client.DescribeFleetsAsync(request);
                    fleets.AddRange(response.Fleets);
                    // A failed page is logged and paging stops, keeping the pages already added.
                    while (response.NextToken != null)
                    {
                        try
                        {
                            // Each later page needs a new request carrying the token from the
                            // previous response.
                            request = new DescribeFleetsRequest()
                            {

                                NextToken = response.NextToken

                            };

                            // The loop ends when a response comes back without a token.
                            response = await client.DescribeFleetsAsync(request);
                            fleets.AddRange(response.Fleets);
                        }
                        catch (Exception error)
                        {
                            await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "GetFleets", LoggingSeverity.Error, error, "System");
                            break;
                        }
                    }
                }
                catch (Exception error)
                {
                    // Covers a failure of the first page, after which the empty list is returned.
                    await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "GetFleets", LoggingSeverity.Error, error, "System");

                }
            }
            catch (Exception error)
            {
                // Outermost catch around building the request; logs and still returns the list.
                await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "GetFleets", LoggingSeverity.Error, error, "System");

            }
            // Returned list may be partial after a paging error.
            return fleets;
        }


        /// <summary>
        /// For each AppStream region, loads the daily session report and the daily app report for
        /// the day two days back from the account's AppStream bucket, storing rows in Sessions and
        /// AppStreamApps and copying each app name onto its session.
        /// </summary>
        public async Task ReadSessionFile(string accountId)
        {

            // Filled per region from the account row, though the account has a single bucket so it
            // is the same for every region.
            var bucketName = "";

            List<string> appstreamRegions = await _amazonCoreService.GetAwsAppStreamRegions();
            var today = DateTime.Now;
            // Reports are read for the day two days before now; on the 1st of a month that is the
            // second-to-last day of the previous month.
            DateTime previousday = today.AddDays(-2);
            var year = previousday.Year.ToString();
            // Month and day are zero-padded to two digits to match the key and file name layout.
            var month = previousday.Month.ToString("00");
            var day = previousday.Day.ToString("00");


            // Each region gets its own context, so tracked entities do not carry over between
            // regions.
            foreach (var region in appstreamRegions)
            {
                using (WsmContext db = _contextFactory.CreateDbContext())

                {
                    var thisAWSAccount = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == accountId);

                    // A missing account makes this line throw outside the try below, so the error
                    // leaves ReadSessionFile and stops UpdateSessionData's loop over the remaining
                    // accounts.
                    bucketName = thisAWSAccount!.AppStreamBucket;


                    try
                    {
                        // The S3 client comes from the S3 service for this account and region.
                        var client = await _amazonS3Service.GetS3Client(accountId, region);
                        var filename = "daily-session-report-" + year + "-" + month + "-" + day + ".csv";

                        var checkdone = false;
                        // The key is "sessions/schedule=DAILY/year=YYYY/month=MM/day=DD/" followed
                        // by the dated file name.
                        var latestfile = "sessions/schedule=DAILY/year=" + year + "/month=" + month + "/day=" + day + "/" + filename;
                        // Reads the newest row of the whole Sessions table, not filtered by
                        // account or region, so once any rows dated that day are stored, later
                        // regions and accounts in this run skip both reports.
                        var lastsession = await db.Sessions.OrderByDescending(x => x.DateReceived).FirstOrDefaultAsync();
                        // Compares only the date parts, since stored rows carry the report day as
                        // DateReceived.
                        if (lastsession != null && lastsession.DateReceived.Date == previousday.Date)
                        {
                            checkdone = true;
                        }
                        // Both the session report and the app report are read only when that day
                        // has not been imported yet.
                        if (checkdone == false)
                        {
                            try
                            {
                                var request = new GetObjectRequest()
                                {
                                    BucketName = bucketName,
                                    Key = latestfile
                                };
                                List<Session> list = new List<Session>();
                                // This inner catch logs every failure of the session download,
                                // including a missing object. The catches below never see those
                                // errors.
                                try
                                {
                                    // The response, stream and reader are disposed together once
                                    // the file has been read.
                                    using (GetObjectResponse response = await client.GetObjectAsync(request))

                                    using (Stream responseStream = response.ResponseStream)

                                    using (StreamReader reader = new StreamReader(responseStream))
                                    {
                                        string title = response.Metadata["x-amz-meta-title"];

                                        string contentType = response.Headers["Content-Type"];

                                        string line = null;

                                        // Process CSV file and store each row in the Sessions table

                                        var j = 0;
                                        // j counts lines read, so the first line, the header, is
                                        // skipped and every later line is parsed.
                                        while ((line = reader.ReadLine()) != null)
                                        {
                                            if (j != 0)
                                            {
                                                try
                                                {
                                                    // Splits on every comma; each row needs at least 29
                                                    // columns, and a shorter one throws when a column is
                                                    // read, so that row is logged and skipped.
                                                    var acol = line.Split(',');

                                                    // DateReceived is set to the report day, the value
                                                    // the check above compares against; dates, numbers
                                                    // and booleans are parsed with Convert, which uses
                                                    // the current culture, and an empty max session
                                                    // duration becomes 0.
                                                    Session user = new Session()
                                                    {
                                                        DateReceived = DateTime.Today.AddDays(-2),
                                                        user_session_id = acol[0],
                                                        aws_account_id = acol[1],
                                                        Region = acol[2],
                                                        session_start_time = Convert.ToDateTime(acol[3]),
                                                        session_end_time = Convert.ToDateTime(acol[4]),
                                                        session_duration_in_seconds = Convert.ToInt32(acol[5]),
                                                        user_id = acol[6],
                                                        user_arn = acol[7],
                                                        authentication_type = acol[8],
                                                        authentication_type_user_id = acol[9],
                                                        fleet_name = acol[10],
                                                        stack_name = acol[11],
                                                        instance_type = acol[12],
                                                        eni_private_ip_address = acol[13],
                                                        connected_at_least_once = Convert.ToBoolean(acol[14]),
                                                        client_ip_addresses = acol[15],
                                                        google_drive_enabled = Convert.ToBoolean(acol[16]),
                                                        one_drive_enabled = Convert.ToBoolean(acol[17]),
                                                        home_folders_storage_location = acol[18],
                                                        user_settings_clipboard_copy_from_local_device = acol[19],
                                                        user_settings_clipboard_copy_to_local_device = acol[20],
                                                        user_settings_file_upload = acol[21],
                                                        user_settings_file_download = acol[22],
                                                        user_settings_printing_to_local_device = acol[23],
                                                        application_settings_enabled = Convert.ToBoolean(acol[24]),
                                                        domain_joined = Convert.ToBoolean(acol[25]),
                                                        max_session_duration = !string.IsNullOrEmpty(acol[26]) ? Convert.ToInt32(acol[26]) : 0,
                                                        session_type = acol[27],
                                                        stream_view = acol[28],

                                                    };


                                                    list.Add(user);
                                                    // Saving each row on its own means a failing row
                                                    // affects only itself.
                                                    db.Sessions.Add(user);
                                                    db.SaveChanges();
                                                }
                                                catch (Exception error)
                                                {
                                                    // Clearing the tracker drops the failed entity so
                                                    // the next row's SaveChanges does not try to insert
                                                    // it again.
                                                    db.ChangeTracker.Clear();
                                                    _amazonCoreService.WriteToFile(error.Message + DateTime.Now.ToString());
                                                    _loggingService.CreateLog(error.Message, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, error, LogSource.WVDAPPS);
                                                }

                                            }
                                            // Counted for every line, including the header and
                                            // failed rows.
                                            j++;
                                        }
                                    }
                                }
                                catch (Exception error)
                                {
                                    // Logs failures of the download or reading, such as a missing
                                    // object, and then continues with the app report.
                                    _amazonCoreService.WriteToFile(error.Message + DateTime.Now.ToString());
                                    _loggingService.CreateLog(error.Message, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, error, LogSource.WVDAPPS);
                                }


                            }
                            catch (AmazonS3Exception amazonS3Exception)
                            {
                                // Reached only by S3 errors raised outside the inner try.
                                _loggingService.CreateLog(amazonS3Exception.Message, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, amazonS3Exception, LogSource.WVDAPPS);
                            }
                            catch (Exception error)
                            {
                                // Reached only by other errors raised outside the inner try.
                                _amazonCoreService.WriteToFile(error.Message + DateTime.Now.ToString());
                                _loggingService.CreateLog(error.Message, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, error, LogSource.WVDAPPS);
                            }


                            // Runs even when the session report failed, so app names can still be
                            // matched to sessions stored earlier.
                            try
                            {
                                filename = "daily-app-report-" + year + "-" + month + "-" + day + ".csv";

                                // The key is
                                // "applications/schedule=DAILY/year=YYYY/month=MM/day=DD/"
                                // followed by the dated app report name.
                                latestfile = "applications/schedule=DAILY/year=" + year + "/month=" + month + "/day=" + day + "/" + filename;

                                var request = new GetObjectRequest()
                                {
                                    BucketName = bucketName,
                                    Key = latestfile
                                };
                                // App rows are gathered here and inserted together after the whole
                                // file has been read.
                                List<AppStreamApp> list = new List<AppStreamApp>();

                                using (GetObjectResponse response = await client.GetObjectAsync(request))

                                using (Stream responseStream = response.ResponseStream)

                                using (StreamReader reader = new StreamReader(responseStream))
                                {
                                    string title = response.Metadata["x-amz-meta-title"];

                                    string contentType = response.Headers["Content-Type"];

                                    string line = null;

                                    // Process CSV file and store each row in the AppStreamApps table

                                    var j = 0;
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        if (j != 0)
                                        {
                                            // Only the session id and application name columns are
                                            // used; a line without a comma throws here, which ends
                                            // reading at the catch below and skips the bulk
                                            // insert, while session updates already saved remain.
                                            var acol = line.Split(',');
                                            AppStreamApp listitem = new AppStreamApp
                                            {
                                                user_session_id = acol[0],
                                                application_name = acol[1],

                                            };

                                            /* update session */
                                            try
                                            {
                                                // Finds the most recent session row with this id;
                                                // sessions listed with several apps keep the name
                                                // from the last row read.
                                                var session = await db.Sessions.OrderByDescending(x => x.DateReceived).FirstOrDefaultAsync(x => x.user_session_id == listitem.user_session_id);

                                                if (session != null)
                                                {
                                                    session.Application = listitem.application_name;
                                                    // Saved per row; a failure clears the tracker, which
                                                    // cannot drop the app rows because they are only
                                                    // attached to the context later.
                                                    db.SaveChanges();
                                                }
                                            }
                                            catch { db.ChangeTracker.Clear(); }
                                            // The row is kept even when no matching session
                                            // exists.
                                            list.Add(listitem);
                                        }
                                        j++;

                                    }

                                }
                                // All app rows are inserted by one SaveChanges, so if it fails
                                // none of them are stored and the error is logged below.
                                db.AppStreamApps.AddRange(list);
                                db.SaveChanges();

                            }
                            catch (Exception error)
                            {
                                _amazonCoreService.WriteToFile(error.Message + DateTime.Now.ToString());
                                _loggingService.CreateLog(error.Message, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, error, LogSource.WVDAPPS);
                            }
                        }


                    }
                    catch (Exception error)
                    {
                        // One region's failure is logged here and the loop goes on to the next
                        // region.
                        _amazonCoreService.WriteToFile("Error Reading AppStream Sessions File for " + region + " " + error.Message + " " + DateTime.Now.ToString());
                        _loggingService.CreateLog("Error Reading AppStream Sessions File for " + region, "AmazonAppStreamService", "ReadSessionFile", LoggingSeverity.Error, error, LogSource.WVDAPPS);
                    }

                }

            }
        }

        /*Records the status of the AS fleets */
        public async Task RecordFleetUsage(string accountId)
        {

            // Stores one capacity snapshot row per fleet for every AppStream region of the
            // account.
            try
            {
                // Region list comes from the core service; a failure here is logged by the outer
                // catch and nothing is recorded.
                List<string> appstreamRegions = await _amazonCoreService.GetAwsAppStreamRegions();

                // One context is shared by all regions and fleets of this call.
                using (WsmContext db = _contextFactory.CreateDbContext())

                {
                    foreach (var region in appstreamRegions)
                    {
                        // GetAppStreamClient logs and rethrows its errors, so a failed client
                        // skips only this region.
                        try
                        {
                            // A client or paging failure only affects this region; a failed first
                            // page yields no fleets and therefore no rows.
                            var client = await GetAppStreamClient(accountId, region);
                            List<Amazon.AppStream.Model.Fleet> fleets = await GetFleets(client);
                            foreach (var fleet in fleets)
                            {
                                // Each row stores the fleet's desired, available, running and
                                // in-use counts with the current local time.
                                FleetUsage fleetUsage = new FleetUsage()
                                {
                                    FleetName = fleet.Name,
                                    AccountId = accountId,
                                    Region = region,
                                    Desired = fleet.ComputeCapacityStatus.Desired,
                                    Available = fleet.ComputeCapacityStatus.Available,
                                    Running = fleet.ComputeCapacityStatus.Running,
                                    InUse = fleet.ComputeCapacityStatus.InUse,
                                    Image = fleet.ImageName,
                                    Date = DateTime.Now
                                };

                                db.FleetUsage.Add(fleetUsage);
                                // Saved per fleet, so rows written before a failure are kept.
                                db.SaveChanges();
                            }
                        }
                        catch (Exception error)
                        {
                            // Logs the region's error and continues with the next region.
                            await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "RecordFleetUsage", LoggingSeverity.Error, error, "System");

                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Catches errors outside the region loop, such as reading the region list.
                await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "RecordFleetUsage", LoggingSeverity.Error, error, "System");

            }
        }

        /// <summary>
        /// Brings AppGroupUsers in line with the AD groups of every available app marked DynamicApp
        /// or WorkSpaceApp.
        /// </summary>
        public async Task SyncAppGroups()
        {
            /* Make sure the required settings are enabled */
            try
            {

                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    // A missing configuration row throws on the next line and is logged by the
                    // catch below.
                    var configuration = (await db.PortalConfiguration.FirstOrDefaultAsync())!;
                    // Returns only when both features are switched off.
                    if (configuration.DynamicApps == false && configuration.Applications == false)
                    {
                        return;
                    }

                    /* Check for a context to check the app groups from */
                    var principalContext = new PrincipalContext(ContextType.Domain, Environment.UserDomainName);
                    // Same choice as in CreateAppStreamFiles: forest credentials and a group
                    // context replace the default domain context.
                    if (!string.IsNullOrEmpty(configuration.ForestAccount) && !string.IsNullOrEmpty(configuration.ForestPassword) && !string.IsNullOrEmpty(configuration.AppStreamGrpContext))
                    {
                        principalContext.Dispose();
                        principalContext = new PrincipalContext(ContextType.Domain, Environment.UserDomainName, configuration.AppStreamGrpContext, configuration.ForestAccount, configuration.ForestPasswordDecrypted);
                    }
                    // Ensures the chosen context is disposed after all groups are synced.
                    using var principalContextScope = principalContext;

                    var appStreamAppGroup = configuration.AppStreamAppGroup!;

                    // Only apps marked dynamic or workspace have their groups synced.
                    List<AvailableApp> availableApps = await db.AvailableApps.Where(x => x.DynamicApp == true || x.WorkSpaceApp == true).ToListAsync();

                    // Apps are processed one after another on the same context, and each call
                    // saves its own changes before the next starts.
                    foreach (var app in availableApps)
                    {
                        // An exception from any app ends the loop and skips the remaining apps.
                        await SyncGroupMembers(app, principalContext, db);
                    }
                }
            }
            catch (Exception error)
            {
                await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "SyncAppGroups", LoggingSeverity.Error, error, "System");
            }
        }

        /// <summary>
        /// Compares one AD group with its AppGroupUsers rows, removing users no longer in the group
        /// and adding new ones, then saves both in one call.
        /// </summary>
        private async Task SyncGroupMembers(AvailableApp app, PrincipalContext context, WsmContext db)
        {
            GroupPrincipal group;

            // Looks the group up by the app's group name in the given context.
            group = GroupPrincipal.FindByIdentity(context, app.GroupName);
            using var groupScope = group;
            // When the group is not found the app's stored users are left unchanged.
            if (group == null)
            {
                return;
            }

            // Loads this group's stored rows; when two apps share a group name the second call
            // sees the first call's saved changes, so no duplicates are added.
            List<AppGroupUser> dbAppGroupUsers = db.AppGroupUsers.Where(x => x.GroupName == app.GroupName).ToList();

            // Builds names as first label of the member's context name, a backslash and the
            // account name, the format CreateAppStreamFiles queries with.
            var groupMembers = group.Members.Select(m => m.Context.Name.Split('.')[0] + "\\" + m.SamAccountName).ToList();


            // Users to remove: exist in DB but not in AD
            var usersToRemove = dbAppGroupUsers.Where(user => !groupMembers.Contains(user.UserName)).ToList();
            // Names are compared with exact, case-sensitive string matching, so a case change in
            // AD shows up as one removal and one addition.
            if (usersToRemove.Any())
            {
                db.AppGroupUsers.RemoveRange(usersToRemove);
            }

            // Users to add: exist in AD but not in DB
            var usersToAdd = groupMembers
                .Except(dbAppGroupUsers.Select(x => x.UserName))
                .Select(username => new AppGroupUser
                {
                    UserName = username,
                    GroupName = app.GroupName
                })
                .ToList();

            // Except also removes repeated names, so a member appearing twice is added once.
            if (usersToAdd.Any())
            {
                await db.AppGroupUsers.AddRangeAsync(usersToAdd);
            }

            // One save applies removals and additions together.
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Refreshes the Fleets table for every account flagged for AppStream.
        /// </summary>
        public async Task UpdateFleets()
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {

                //Get all the AppStream AWS accounts
                List<string> accountIds = await db.AWSAccounts
                    .Where(x => x.AppStream)
                    .Select(x => x.AccountId)
                    .ToListAsync();

                //Loop through the AWS accounts
                foreach (var accountId in accountIds)
                {
                    // Accounts run one after another; an error escaping UpdateFleetsForAccount
                    // stops the remaining accounts.
                    await UpdateFleetsForAccount(accountId);
                }

            }
        }

        /// <summary>
        /// Mark and sweep per region: all stored fleets are flagged for removal, fetched fleets
        /// clear the flag or are inserted, and rows still flagged are deleted.
        /// </summary>
        public async Task UpdateFleetsForAccount(string accountId)
        {
            // One list reused across regions and emptied at the start of each.
            List<Amazon.AppStream.Model.Fleet> awsFleets = new List<Amazon.AppStream.Model.Fleet>();
            foreach (var region in await _amazonCoreService.GetAwsAppStreamRegions()) // Loop through the AppStreamRegions
            {
                awsFleets.Clear();
                //Start off by marking all Fleets sitting in the database for this account and region for removal
                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    // Flags every stored fleet of this account and region before fetching, so only
                    // fleets seen again survive the sweep.
                    foreach (var fleet in await db.Fleets.Where(x => x.AccountID == accountId && x.Region == region).ToListAsync())
                    {
                        fleet.Remove = true;
                    }
                    await db.SaveChangesAsync();
                }
                try
                {
                    // If the client cannot be built, the catch below logs it and the region
                    // continues with an empty fleet list.
                    var client = await GetAppStreamClient(accountId, region);

                    //Grab all the fleets
                    var request = new DescribeFleetsRequest();

                    try
                    {
                        DescribeFleetsResponse response = await client.DescribeFleetsAsync(request);
                        awsFleets.AddRange(response.Fleets);

                        try
                        {
                            // Pages are requested until the token is null or empty.
                            while (!string.IsNullOrEmpty(response.NextToken))
                            {
                                request = new DescribeFleetsRequest
                                {

                                    NextToken = response.NextToken

                                };

                                // Each page is added to the region's list as it arrives.
                                response = await client.DescribeFleetsAsync(request);
                                awsFleets.AddRange(response.Fleets);
                            }
                        }
                        catch (Exception error)
                        {
                            // A paging error keeps the pages already fetched and moves on to
                            // matching.
                            await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "UpdateFleetsForAccount", LoggingSeverity.Error, error, "System");

                        }
                    }
                    catch (Exception error)
                    {
                        // A failed first page leaves the list empty.
                        await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "UpdateFleetsForAccount", LoggingSeverity.Error, error, "System");

                    }
                }
                catch (Exception error)
                {
                    // Logs client creation failures for this region.
                    await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "UpdateFleetsForAccount", LoggingSeverity.Error, error, "System");

                }

                //Loop through fetched fleets
                try
                {
                    if (awsFleets is not null)
                    {
                        // A new context per fleet keeps each save separate from the others.
                        foreach (var awsFleet in awsFleets)
                        {
                            using (WsmContext db = _contextFactory.CreateDbContext())
                            {
                                //Check if awsFleet has a match in the database
                                Models.Fleet? existingFleet = await db.Fleets.FirstOrDefaultAsync(x => x.Arn == awsFleet.Arn);
                                // Matching is by ARN; an existing row has only its time, flag,
                                // state and capacity counts refreshed, while name, image and type
                                // keep their stored values.
                                if (existingFleet is not null) // If yes, update the Fleet's details
                                {
                                    existingFleet.UpdateTime = DateTime.Now;
                                    // Clearing the flag keeps this row out of the sweep below.
                                    existingFleet.Remove = false;

                                    existingFleet.Status = awsFleet.State;
                                    existingFleet.Available = awsFleet.ComputeCapacityStatus.Available;
                                    existingFleet.Desired = awsFleet.ComputeCapacityStatus.Desired;
                                    existingFleet.InUse = awsFleet.ComputeCapacityStatus.InUse;
                                    existingFleet.Running = awsFleet.ComputeCapacityStatus.Running;

                                    db.SaveChanges();
                                }
                                else // If not, create a new fleet and insert it into the database
                                {
                                    // Fleets not yet stored are inserted with their full details
                                    // and the flag already cleared.
                                    Models.Fleet newInstance = new Models.Fleet()
                                    {
                                        AccountID = accountId,
                                        Region = region,
                                        Arn = awsFleet.Arn,
                                        CreatedTime = awsFleet.CreatedTime,
                                        Description = awsFleet.Description,
                                        FleetType = awsFleet.FleetType,
                                        DisplayName = awsFleet.DisplayName,
                                        ImageName = awsFleet.ImageName,
                                        InstanceType = awsFleet.InstanceType,
                                        Name = awsFleet.Name,
                                        UpdateTime = DateTime.Now,
                                        Status = awsFleet.State,
                                        Available = awsFleet.ComputeCapacityStatus.Available,
                                        Desired = awsFleet.ComputeCapacityStatus.Desired,
                                        InUse = awsFleet.ComputeCapacityStatus.InUse,
                                        Running = awsFleet.ComputeCapacityStatus.Running,
                                        Remove = false,
                                    };

                                    db.Fleets.Add(newInstance);
                                    db.SaveChanges();
                                }
                            }
                        }

                        // The sweep runs only when fleets were fetched; after an error or in a
                        // region with no fleets, rows keep their flag and stay until a later run
                        // fetches fleets. When paging stopped early, fleets on unfetched pages are
                        // still flagged and deleted here.
                        if (awsFleets.Any())
                        {
                            using (WsmContext db = _contextFactory.CreateDbContext())
                            {
                                // This query filters on Remove, account and region. Any row of
                                // this region still flagged at this point is deleted.
                                var forRemoval = db.Fleets.Where(x => x.Remove == true && x.AccountID == accountId && x.Region == region);
                                // Deletes the rows still flagged for this account and region.
                                db.Fleets.RemoveRange(forRemoval);
                                db.SaveChanges();
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    // Logs errors from matching, saving or the sweep for this region.
                    await _amazonCoreService.AddErrorHandling(error.Message, "AmazonAppStreamService", "UpdateFleetsForAccount", LoggingSeverity.Error, error, "System");
                }
            }
        }
        /// <summary>
        /// Records a capacity snapshot of every fleet for each account flagged for AppStream.
        /// </summary>
        public async Task UpdateFleetUsage()
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                //Get all the AppStream AWS accounts
                List<string> accountIds = await db.AWSAccounts
                    .Where(x => x.AppStream)
                    .Select(x => x.AccountId)
                    .ToListAsync();

                //Loop through the AWS accounts
                foreach (var accountId in accountIds)
                {
                    // Sequential per account; RecordFleetUsage logs its own errors.
                    await RecordFleetUsage(accountId);
                }
            }
        }


        /// <summary>
        /// Imports the daily AppStream reports for each account flagged for AppStream.
        /// </summary>
        public async Task UpdateSessionData()
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                //Get all the AppStream AWS accounts
                List<string> accountIds = await db.AWSAccounts
                    .Where(x => x.AppStream)
                    .Select(x => x.AccountId)
                    .ToListAsync();

                //Loop through the AWS accounts
                foreach (var accountId in accountIds)
                {
                    // An error that escapes ReadSessionFile, such as a missing account row, stops
                    // the loop for the remaining accounts.
                    await ReadSessionFile(accountId);
                }
            }
        }
    }
}
