/*
 * Fetches WorkSpaces data from AWS (directories, connection status, Amazon-owned bundles, images,
 * tags) and stores some of it in the local database, along with daily usage hours and dashboard
 * counts. Most AWS calls share one retry pattern: they run up to MaxRetries attempts, sleep for
 * _amazonCoreService.GetSleep when the error message contains "Rate exceeded", and on any other
 * error write a line to the log file and stop. GetWorkSpaceClient builds the client that the
 * account/region methods use, assuming a role for non-master accounts. GetHoursInUse passes
 * CloudWatch data points through the cost optimizer service to get sessions and hours, then
 * inserts or updates a DorlafenHours row. GetWorkspaceStats combines database counts with
 * dashboard metrics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Directory = Models.Directory;
using Image = Models.Image;

namespace Services.AmazonWsm;

public partial class AmazonWorkspaceService : IAmazonWorkspaceService
{
    /// <summary>
    /// Reads every directory page, retrying the whole listing when throttled; pages read before a
    /// throttle are discarded, so a retry starts again from an empty list.
    /// </summary>
    public async Task<DescribeWorkspaceDirectoriesResponse> GetAwsDirectories(AmazonWorkSpacesClient client,
        string account, string region)
    {
        // Returned whatever happens, so after retries run out or another error occurs it holds
        // only the pages read by the last attempt, possibly none.
        var workspaceList = new DescribeWorkspaceDirectoriesResponse();

        try
        {
            _amazonCoreService.WriteToFile("Get Directories " + DateTime.Now);

            // Counts attempts from 1. With MaxRetries of 3, attempts 1, 2 and 3 run, each
            // throttled one followed by GetSleep(1), GetSleep(2) or GetSleep(3), and the last of
            // these sleeps is followed by no further attempt.
            var Retries = 1;
            while (Retries <= MaxRetries)
            {
                    var workspaceListRequest = new DescribeWorkspaceDirectoriesRequest();

                    try
                    {
                        workspaceList.Directories = new List<WorkspaceDirectory>();
                        var paginator = client.Paginators.DescribeWorkspaceDirectories(workspaceListRequest);
                        // The paginator requests later pages as the enumeration advances, so a
                        // throttle on page three lands in the catch with the first two pages
                        // already added.
                        await foreach (var directory in paginator.Directories) { workspaceList.Directories.Add(directory); }
                        break;
                    }
                    catch (Exception e)
                    {
                        // Throttling is recognised by message text, not by exception type. Any
                        // other failure is logged and ends the loop without retrying.
                        if (e.Message.Contains("Rate exceeded"))
                        {
                            await Task.Delay(_amazonCoreService.GetSleep(Retries, account, region));
                            Retries++;
                        }
                        else
                        {
                            _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 2496 " +
                                                           e.Message + " " + DateTime.Now);
                            break;
                        }
                    }

            }
        }
        catch (Exception e)
        {
            // Errors thrown outside the retry loop, such as from the log writer, are logged here,
            // and the partly filled response is still returned.
            _amazonCoreService.WriteToFile("Error Getting Directories " + e.Message + DateTime.Now);
        }

        return workspaceList;
    }

    /// <summary>
    /// Blocks on the async call, and GetAwaiter().GetResult() rethrows the original exception
    /// rather than an AggregateException, so the "Rate exceeded" message check sees the service's
    /// own message.
    /// </summary>
    public DescribeWorkspacesConnectionStatusResponse GetConnectionStatus(List<string> wsid, AmazonWorkSpacesClient client)
    {
        // An empty response is returned if every attempt is throttled or another error ends the
        // loop, so callers cannot tell failure from no results.
        var connectionStatus = new DescribeWorkspacesConnectionStatusResponse();
        var Retries = 1;

        while (Retries <= MaxRetries)
        {
            try
            {
                // Every ID in wsid is sent in one request.
                var csr = new DescribeWorkspacesConnectionStatusRequest
                {
                    WorkspaceIds = wsid
                };
                connectionStatus = client.DescribeWorkspacesConnectionStatusAsync(csr).GetAwaiter().GetResult();
                break; // Exit the loop if the request is successful
            }
            catch (Exception e)
            {
                if (e.Message.Contains("Rate exceeded"))
                {
                    // Blocks the calling thread, and passes empty account and region strings to
                    // GetSleep.
                    Thread.Sleep(_amazonCoreService.GetSleep(Retries, "", ""));
                    Retries++;
                }
                else
                {
                    _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 2835 " + e.Message + " " +
                                                   DateTime.Now);
                    break;
                }
            }
        }

        return connectionStatus;
    }
    /// <summary>
    /// Lists only bundles whose owner is "Amazon", reading every page with the same throttling
    /// retry as the directory listing.
    /// </summary>
    public async Task<List<WorkspaceBundle>> GetDefaultBundles(string account, string region)
{
    var bundles = new List<WorkspaceBundle>();
    try
        {
            // The client is disposed when the method returns. An exception from creating it, such
            // as a failed role assumption, is caught by the bare catch below and yields an empty
            // list.
            using var client = await GetWorkSpaceClient(account, region);
            var retries = 1;

            while (retries <= MaxRetries)
            {

                try
                {
                    // Throttling retries restart paging from the first page and drop bundles
                    // already added, so a retried listing holds no duplicates.
                    bundles.Clear();
                    var describeBundles = new DescribeWorkspaceBundlesRequest { Owner = "Amazon" };
                    var paginator = client.Paginators.DescribeWorkspaceBundles(describeBundles);
                    await foreach (var bundle in paginator.Bundles)
                    {
                        bundles.Add(bundle);
                    }
                    break;
                }
                catch (Exception e)
                {
                    if (e.Message.Contains("Rate exceeded"))
                    {
                        // Thread.Sleep inside an async method blocks the thread for the whole
                        // delay instead of yielding it.
                        Thread.Sleep(_amazonCoreService.GetSleep(retries, account, region));
                        retries++;
                    }
                    else
                    {
                        _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 2740 " + e.Message +
                                                       " " + DateTime.Now);
                        break;
                    }
                }
            }


        }
        catch
        {
            // Any error outside the retry loop returns the bundles collected so far instead of
            // throwing.
            return bundles;
        }
        return bundles;
    
    }

    /// <summary>
    /// AvailableIpCount counts directories, not addresses: a directory adds one when its two
    /// subnets' free IPs together strictly exceed its WorkSpaces count. For example, 10 + 5 = 15
    /// free IPs with 15 WorkSpaces is not counted, but 10 + 6 = 16 is.
    /// </summary>
    public DirectoryIpAvailability GetDirectoryIpAvailability()
    {
        using var context = _contextFactory.CreateDbContext();
        // Loads every directory row into memory, and the rule is applied there.
        var directories = context.Directories.ToList();
        var availability = new DirectoryIpAvailability()
        {
            DirectoryCount = directories.Count,
            AvailableIpCount = 0
        };
        foreach (var d in directories)
        {
            var ips = d.Subnet1FreeIp + d.Subnet2FreeIp;
            var required = d.WorkSpaces;
            if (ips > required)
            {
                availability.AvailableIpCount++;
            }
        }

        return availability;
    }

    /// <summary>
    /// Records one day's connected hours for a workspace. The DB context is supplied by the caller,
    /// so its lifetime and any tracked changes belong to the caller.
    /// </summary>
    public async Task GetHoursInUse(string account, string region, string workspace, DateTime date, WsmContext db)
    {
        try
        {
            // date.Date drops the time of day, so the CloudWatch window runs from midnight to
            // 23:59:59 of that calendar day.
            var starttime = date.Date + new TimeSpan(00, 00, 00);

            var endtime = date.Date + new TimeSpan(23,59,59);

            using var client = await _amazonCloudWatchService.GetCloudWatchClient(account, region);

            // The running mode and auto-stop timeout come from the workspace's current state, not
            // from its state on the day being measured, and that current mode is also what gets
            // stored.
            var currentStatus = await GetWorkSpace(account, region, workspace);
            var usagedata =
                await _amazonCostOptimizerService.GetDataPoints(client, starttime, endtime, workspace, "UserConnected");
            // Each step feeds the next: UserConnected data points, then session data points, then
            // sessions, and finally the summed connected hours.
            var sessiondata = _amazonCostOptimizerService.GetSessionDataPoints(client, usagedata);
            var sessions = await _amazonCostOptimizerService.GetUserSessions(client, sessiondata, workspace,
                currentStatus.WorkspaceProperties.RunningMode,
                currentStatus.WorkspaceProperties.RunningModeAutoStopTimeoutInMinutes);
            var hoursInUse = _amazonCostOptimizerService.GetUserConnectedHours(sessions);

            // Clamps to one day's length in case the session hours add up to more than 24.
            if (hoursInUse > 24) hoursInUse = 24;

            try
            {
                // The existing row is matched on date as passed, not on date.Date. A date that
                // includes a time of day therefore only finds rows stored with that same time.
                if (db.DorlafenHours.Any(x => x.WorkspaceID == workspace && x.Date == date && x.AccountId == account))
                {
                    var usage = await db.DorlafenHours.FirstOrDefaultAsync(x =>
                        x.WorkspaceID == workspace && x.Date == date && x.AccountId == account);
                    usage.BillableHours = hoursInUse;
                    usage.Mode = currentStatus.WorkspaceProperties.RunningMode;
                    usage.Sessions = sessions.Count();
                    await db.SaveChangesAsync();
                }
                else
                {
                    // The new row takes its directory, bundle and directory-workspace key from the
                    // stored workspace. If that workspace is not in DirectoryWorkspaces, nothing
                    // is recorded.
                    var ws = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x =>
                        x.WorkSpId == workspace && x.Account == account && x.Region == region);

                    if (ws != null)
                    {
                        var usage = new DorlafenHours()
                        {
                            WorkspaceID = workspace,
                            Date = date,
                            WorkSpaceDirectoryId = ws.DirectoryWorkspaceId,
                            Directory = ws.DirectoryId,
                            AccountId = account,
                            BillableHours = hoursInUse,
                            Region = region,
                            Bundle = ws.BundleId,
                            Mode = currentStatus.WorkspaceProperties.RunningMode,
                            Sessions = sessions.Count()
                        };

                        db.DorlafenHours.Add(usage);
                        await db.SaveChangesAsync();
                    }
                }
            }
            catch (Exception e)
            {
                // The inner catch covers only the database upsert. Failures fetching the client,
                // workspace or metrics reach the outer handler below with a different log code.
                _amazonCoreService.WriteToFile("SS1232 Error getting hours in use " + workspace + " - " + e.Message +
                                               " " + DateTime.Now);
            }
        }
        catch (Exception e)
        {
            _amazonCoreService.WriteToFile("SS1237 Error getting hours in use for " + workspace + " - " + e.Message +
                                           " " + DateTime.Now);
        }
    }

    /// <summary>
    /// Syncs the account's images with the Images table and returns the images read from AWS. The
    /// first page has no retry loop, so any error on it goes to the outer catch and returns an
    /// empty list without touching the database.
    /// </summary>
    public List<WorkspaceImage> GetImagesFromAccount(AmazonWorkSpacesClient Client, string account, string region)
    {
        var Response = new List<WorkspaceImage>();

        try
        {
            var workspaceListRequest = new DescribeWorkspaceImagesRequest();

            var workspaces = Client.DescribeWorkspaceImagesAsync(workspaceListRequest).GetAwaiter().GetResult();
            // Stays true only if every page was read. It controls whether stored images missing
            // from the response may be deleted.
            var complete = true;
            Response.AddRange(workspaces.Images);
            // Called after each page that is read successfully, including later pages inside the
            // retry loop.
            _amazonCoreService.GetNewJitterValue();
            while (!string.IsNullOrEmpty(workspaces.NextToken))
            {
                // Request for next paginated response if NextToken is not null
                workspaceListRequest = new DescribeWorkspaceImagesRequest { NextToken = workspaces.NextToken };
                var Retries = 1;
                var succeeded = false;
                while (Retries <= MaxRetries)
                {
                    try
                    {
                        workspaces = Client.DescribeWorkspaceImagesAsync(workspaceListRequest).GetAwaiter()
                            .GetResult();
                        Response.AddRange(workspaces.Images);
                        _amazonCoreService.GetNewJitterValue();
                        succeeded = true;
                        // Setting Retries to 100 ends the loop as long as MaxRetries is below 100.
                        Retries = 100;
                    }
                    catch (Exception e)
                    {
                        if (e.Message.Contains("Rate exceeded"))
                        {
                            Thread.Sleep(_amazonCoreService.GetSleep(Retries, account, region));
                            Retries++;
                        }
                        else
                        {
                            _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 2954 " +
                                                           e.Message + " " + DateTime.Now);
                            break;
                        }
                    }
                }

                // A page that fails after retries stops paging. The images already read are still
                // inserted or updated, but deletions are skipped.
                if (!succeeded)
                {
                    complete = false;
                    break;
                }
            }

            try
            {
                using var context = _contextFactory.CreateDbContext();
                // Existing rows are filtered by the client's configured region, not by the region
                // argument, which is used only for GetSleep.
                var images = context.Images.Where(x => x.Account == account && x.Region == Client.Config.RegionEndpoint.SystemName).ToList();
                foreach (var y in images)
                    try
                    {
                        // Images no longer returned by the account are deleted locally, but only
                        // when every page was read.
                        if (complete && !Response.Where(x => x.ImageId == y.ImageId).Any())
                        {
                            // Saves after each removal, and the empty catch lets one failed delete
                            // leave the others running.
                            context.Images.Remove(y);
                            context.SaveChanges();
                        }
                    }
                    catch
                    {
                    }

                foreach (var i in Response)
                    try
                    {
                        // Matches on ImageId alone, not account or region, so an image already
                        // stored under another account is updated rather than added.
                        if (!context.Images.Where(x => x.ImageId == i.ImageId).Any())
                        {
                            var image = new Image
                            {
                                Description = i.Description,
                                ErrorCode = i.ErrorCode,
                                RequiredTenancy = i.RequiredTenancy,
                                ErrorMessage = i.ErrorMessage,
                                ImageId = i.ImageId,
                                Name = i.Name,
                                OperatingSystem = i.OperatingSystem.Type,
                                State = i.State,
                                Account = account,
                                Region = Client.Config.RegionEndpoint.SystemName,
                                Updates = i.Updates.Description,
                                UpdateAvailable = i.Updates.UpdateAvailable
                            };

                            context.Images.Add(image);
                            context.SaveChanges();
                        }
                        else
                        {
                            // The update refreshes description, name, state, region and update
                            // info. Account, ErrorCode, ErrorMessage, tenancy and operating system
                            // keep their first stored values.
                            var add = context.Images.FirstOrDefault(x => x.ImageId == i.ImageId);
                            add.Description = i.Description;
                            add.ImageId = i.ImageId;
                            add.Name = i.Name;
                            add.State = i.State;
                            add.Region = Client.Config.RegionEndpoint.SystemName;
                            add.Updates = i.Updates.Description;
                            add.UpdateAvailable = i.Updates.UpdateAvailable;

                            context.SaveChanges();
                        }
                    }

                    catch
                    {
                    }
            }
            catch
            {
            }

            return Response;
        }
        catch
        {
            return Response;
        }
    }

    /// <summary>
    /// Returns a client for the region using the ambient credentials, switching to assumed-role
    /// credentials only for accounts stored as not being the master account. Any failure while
    /// looking up the account or assuming the role is passed on to the caller.
    /// </summary>
    public async Task<AmazonWorkSpacesClient>
        GetWorkSpaceClient(string account, string region)
    {
        // With the standard retry mode the SDK itself retries up to five times, including on
        // throttling, before any error reaches the retry loops in this class.
        var clientConfig = new AmazonWorkSpacesConfig
        {
            MaxErrorRetry = 5,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };

        // This default client uses the ambient credential chain. It is returned as is when the
        // account is not stored or is marked as the master account.
        var Response = new AmazonWorkSpacesClient(clientConfig);

        try
        {
            using var db = _contextFactory.CreateDbContext();
            var acct = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
            if (acct != null && acct.MasterAccount.Equals(false))
            {
                var acit = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
                // A null result from AssumeRole becomes an exception, so callers never get a
                // client that silently uses the ambient credentials for a member account.
                var client = await _amazonCoreService.AssumeRole(acit.AccountId, acit.RoleToAssum) ?? throw new InvalidOperationException("Unable to assume role for account " + acit.AccountId);
                Response = new AmazonWorkSpacesClient(client, clientConfig);
            }
        }
        catch
        {
            throw;
        }

        return Response;
    }

    /// <summary>
    /// Builds the dashboard counts. It blocks on DashboardMetrics and runs a separate database
    /// count query for each figure.
    /// </summary>
    public WorkspaceStats GetWorkspaceStats()
    {
        var Response = new WorkspaceStats();

        using var db = _contextFactory.CreateDbContext();
        // The 28-day cutoff used for Unused below.
        var checkdate = DateTime.Today.AddDays(-28);

        var wss = db.DirectoryWorkspaces.Count();
        var dws = _amazonCloudWatchService.DashboardMetrics().GetAwaiter().GetResult();
        var stopped = db.DirectoryWorkspaces.Where(x => x.State == "STOPPED").Count();
        // A nonzero dashboard value is preferred and zero falls back to the database count. A true
        // zero from the dashboard is therefore replaced by the stored count. Stopped and Connected
        // follow the same rule.
        var dbUnhealthy = dws.Unhealthy != 0
            ? dws.Unhealthy
            : db.DirectoryWorkspaces.Where(x => x.State == "UNHEALTHY").Count();
        var always_on = db.DirectoryWorkspaces.Where(x => x.RunningMode == "ALWAYS_ON").Count();
        var auto_stop = db.DirectoryWorkspaces.Where(x => x.RunningMode == "AUTO_STOP").Count();
        var dbconnected = db.DirectoryWorkspaces.Where(x => x.ConnectionState == "CONNECTED").Count();
        var standby = db.DirectoryWorkspaces.Where(x => x.SecondaryWorkSpace == true).Count();
        var directories = db.Directories.Count();
        var orphaned = db.DirectoryWorkspaces.Where(x => x.Orphaned == true).Count();
        // Counts workspaces whose ADEnabled is false, and the result is reported as AdDisabled.
        var adenabled = db.DirectoryWorkspaces.Where(x => x.ADEnabled == false).Count();
        // Unused means last connected on or before the cutoff, or never connected and created on
        // or before it. For example, a workspace created 40 days ago and never used counts, while
        // one created 10 days ago does not.
        var unused = db.DirectoryWorkspaces
            .Where(x => x.LastConnect <= checkdate || (x.LastConnect == null && x.CreateDate <= checkdate)).Count();
        // Counts distinct non-null regions across directories, not across workspaces.
        var actregions = db.Directories.Where(x=>x.DirectoryRegion!=null).Select(x => x.DirectoryRegion).Distinct().Count();
        Response.Regions = actregions;
        Response.Stopped = dws.Stopped != 0 ? dws.Stopped : stopped;
        // Healthy is every workspace not counted as unhealthy, so stopped and standby workspaces
        // count as healthy.
        Response.Healthy = wss - dbUnhealthy;
        Response.Unhealthy = dbUnhealthy;
        // Disconnects has no database fallback and comes only from the dashboard metrics.
        Response.Disconnects = dws.Disconnect;
        Response.StandBy = standby;
        Response.Total = wss;
        Response.Directories = directories;
        Response.Connected = dws.UserConnected != 0 ? dws.UserConnected : dbconnected;
        Response.AlwaysOn = always_on;
        Response.AutoStop = auto_stop;
        Response.Orphaned = orphaned;
        Response.AdDisabled = adenabled;
        Response.Unused = unused;

        return Response;
    }

    public async Task<DescribeTagsResponse>
        GetWorkSpaceTags(string workspace, string WSRegion, AmazonWorkSpacesClient client, string account)
    {
        var request = new DescribeTagsRequest
        {
            ResourceId = workspace
        };
        try
        {
            return await client.DescribeTagsAsync(request);
        }
        catch (Exception e)
        {
            // The error is logged and then rethrown, so the caller still handles it.
            _loggingService.CreateLog(e.Message, "AmazonWorkspaceService", "GetWorkSpaceTags", LoggingSeverity.Error, e,
                LogSource.API);
            throw;
        }
    }

    /// <summary>
    /// Has no error handling, so any failure creating the client or migrating is passed to the
    /// caller.
    /// </summary>
    public async Task<MigrateWorkspaceResponse> MigrateWorkspace(string account, string region, string bundleId,
        string workspaceId)
    {
        var client = await GetWorkSpaceClient(account, region);
        var workspace = new MigrateWorkspaceRequest
        {
            BundleId = bundleId,
            SourceWorkspaceId = workspaceId
        };
        return await client.MigrateWorkspaceAsync(workspace);
    }

    /// <summary>
    /// Returns the HTTP status code's name, such as "OK", when the call succeeds. A missing row or
    /// any exception returns "Bad Request".
    /// </summary>
    public async Task<string> MigrateWorkspace(int id, string bundleId,string username="")
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var ws = db.DirectoryWorkspaces.Find(id);
            if (ws == null) return "Bad Request";
            var client = await GetWorkSpaceClient(ws.Account, ws.Region);
            var workspace = new MigrateWorkspaceRequest
            {
                SourceWorkspaceId = ws.WorkSpId,
                BundleId = bundleId
            };
            var request = await client.MigrateWorkspaceAsync(workspace);
            if (string.IsNullOrEmpty(username))
            {
                username = "System";
            }
            // The audit is written only after the migrate call returns. A blank username is
            // recorded as "System".
            _amazonCoreService.AddAudit("Migrate WorkSpace ", ws.WorkSpId, ws.Username, username, "Process Action",false,3);

            return request.HttpStatusCode.ToString();
        }
        catch (Exception e)
        {
            _amazonCoreService.WriteToFile("Error Migrating WorkSpace " + id + " " + e.Message + " " + DateTime.Now);
            return "Bad Request";
        }
    }

    /// <summary>
    /// The request is sent unchanged; account and region only choose the client and its
    /// credentials.
    /// </summary>
    public async Task ModifyWorkspaceProperties(ModifyWorkspacePropertiesRequest request, string account, string region)
    {
        var client = await GetWorkSpaceClient(account, region);
        await client.ModifyWorkspacePropertiesAsync(request);
    }
}
