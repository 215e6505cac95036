/*
 * Keeps the local desktop inventory and the managed desktop service in step for several jobs:
 * recovering desktops stuck unhealthy, creating standby desktops in a second directory, adding and
 * removing tags, a full inventory refresh, and collecting daily usage hours. Each method opens its
 * own database context from `_contextFactory` and gets a per-account, per-region service client
 * from `GetWorkSpaceClient`. `CheckUnHealthy` is meant to run repeatedly, because it moves each
 * desktop through a reboot, then a move, then an alert, using the flags stored in `RebootLogs`
 * between runs. `CreateMMR` records the standby id on the primary row, and that stored id keeps
 * later runs from asking for a second standby.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Models;
using Models.Context;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        /// <summary>
        /// Each run moves an unhealthy desktop one step further through the recovery ladder kept in
        /// `RebootLogs`. The first run reboots it, the second moves it with `BootMove`, and the
        /// third raises a single audit alert. After that it removes logs whose desktop has
        /// recovered or is gone.
        /// </summary>
        public async Task CheckUnHealthy()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Candidates come from the state stored in the database, but every decision below
                // uses the live state returned by the service.
                var unhealthy = await db.DirectoryWorkspaces.Where(x => x.State == "UNHEALTHY").ToListAsync();

                foreach (var ws in unhealthy)
                {
                    try
                    {
                        var client = await GetWorkSpaceClient(ws.Account, ws.Region);
                        var ids = new List<string>() { ws.WorkSpId };
                        var request = new DescribeWorkspacesRequest
                        {
                            WorkspaceIds = ids
                        };
                        var results = await client.DescribeWorkspacesAsync(request);
                        // An empty describe result makes `FirstOrDefault` return null, so reading
                        // `State` throws. The catch below writes the message to file and the loop
                        // moves on to the next desktop.
                        var status = results.Workspaces.FirstOrDefault().State;
                        // Only the first log row for this desktop is read; its flags record which
                        // recovery steps have already been taken.
                        var existingRecord = await db.RebootLogs.FirstOrDefaultAsync(x => x.WorkSpaceDirectoryId == ws.DirectoryWorkspaceId);
                        if (existingRecord == null)
                        {
                            // With no log, only a live UNHEALTHY state starts recovery. Any other
                            // live state leaves the desktop untouched and unlogged.
                            if (status == WorkspaceState.UNHEALTHY)
                            {
                                var log = new RebootLog()
                                {
                                    Created = DateTime.Now,
                                    Updated = DateTime.Now,
                                    WorkSpaceDirectoryId = ws.DirectoryWorkspaceId,
                                    CurrentState = "UNHEALTHY",
                                    Rebooted = true,
                                    RecoveryReboot = false
                                };
                                // The log is saved before the reboot is requested, so the reboot
                                // counts as done even if `RebootWorkspace` then throws. The next
                                // run will not reboot the desktop a second time.
                                db.RebootLogs.Add(log);
                                await db.SaveChangesAsync();
                                await RebootWorkspace(ws.DirectoryWorkspaceId);
                            }
                        }
                        else
                        {
                            // This is the second unhealthy sighting after a reboot.
                            // `RecoveryReboot` is saved before `BootMove` runs, so a failed move
                            // is not retried on later runs.
                            if (status == WorkspaceState.UNHEALTHY && existingRecord.Rebooted && !existingRecord.RecoveryReboot)
                            {
                                existingRecord.RecoveryReboot = true;
                                await db.SaveChangesAsync();
                                await BootMove(ws.DirectoryWorkspaceId, db);
                            }
                            else if (status == WorkspaceState.UNHEALTHY && existingRecord.Rebooted && existingRecord.RecoveryReboot && !existingRecord.AlertLogged)
                            {
                                existingRecord.AlertLogged = true;
                                await db.SaveChangesAsync();
                                var user = "System";
                                _amazonCoreService.AddAudit("A Workspace remains unhealthy after auto-reboot", ws.WorkSpId, ws.Username, user, "System", false, 0);
                            }
                            else if(status == WorkspaceState.AVAILABLE)
                            {
                                var log = db.RebootLogs.Where(x => x.WorkSpaceDirectoryId == existingRecord.WorkSpaceDirectoryId).FirstOrDefault(); 
                                db.RebootLogs.Remove(log);
                                db.SaveChanges();
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _amazonCoreService.WriteToFile(ex.Message+DateTime.Now.ToString());
                    }
                }
                // The logs are loaded after the loop above has made its removals, so rows deleted
                // there are not seen again here.
                var rebootAttempts = await db.RebootLogs.ToListAsync();
                //clean reboot log table items if aleady healthy or deleted
                foreach (var reboot in rebootAttempts)
                {
                    try
                    {
                        // `FindAsync` looks up the desktop by primary key using the log's
                        // `WorkSpaceDirectoryId`. A null result means the desktop row has been
                        // deleted, so its log is deleted too.
                        var ws = await db.DirectoryWorkspaces.FindAsync(reboot.WorkSpaceDirectoryId);
                        if (ws == null)
                        {
                            var log = await db.RebootLogs.FirstOrDefaultAsync(x => x.WorkSpaceDirectoryId == reboot.WorkSpaceDirectoryId);
                            db.RebootLogs.Remove(log);
                            await db.SaveChangesAsync();
                            continue;
                        }
                        // These are database states, not live ones. A desktop recorded as
                        // AVAILABLE or STOPPED ends its recovery ladder here.
                        if (ws.State == "AVAILABLE" || ws.State == "STOPPED")
                        {
                            var log = await db.RebootLogs.FirstOrDefaultAsync(x => x.WorkSpaceDirectoryId == reboot.WorkSpaceDirectoryId);
                            db.RebootLogs.Remove(log);
                            await db.SaveChangesAsync();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A failure on one log is recorded with high severity, and the cleanup
                        // continues with the next log.
                        await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "CheckUnHealthy", LoggingSeverity.High, ex, "System");
                    }
                }

            }
        }

        /// <summary>
        /// For each directory that has a standby directory configured, asks the service for a
        /// standby copy of a primary desktop that has none yet. Nothing happens unless the MMR
        /// setting is on. Skipped desktops do not count, but the first desktop whose request gets a
        /// response ends the work for that directory in this run.
        /// </summary>
        public async Task CreateMMR()
        {
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    var settings = await db.CustomSettings.FirstOrDefaultAsync();
                    // A missing settings row makes this line throw, and the outermost catch only
                    // writes the message to file.
                    if (settings.MMR)
                    {
                        var directories = db.Directories.Where(x => !string.IsNullOrEmpty(x.StandByDirectoryId)).ToList();

                        foreach (var d in directories)
                        {
                            var sdirectory = db.Directories.FirstOrDefault(x => x.DirectoryId == d.StandByDirectoryId);
                            // The client is built for the standby directory's account and region.
                            // The request names the primary directory's region in `PrimaryRegion`.
                            var client = await GetWorkSpaceClient(sdirectory.AccountId, sdirectory.DirectoryRegion);

                            // Tags are loaded with the desktops because they drive both the
                            // opt-out check and the tags copied to the standby. An empty
                            // `SecondaryWorkSpId` selects primaries that do not have a standby
                            // yet.
                            var moving = db.DirectoryWorkspaces.Include(x => x.WorkspaceTags).Where(x => x.DirectoryId == d.DirectoryId && string.IsNullOrEmpty(x.SecondaryWorkSpId)).ToList();

                            foreach (var workSpace in moving)
                            {
                                try
                                {
                                    // A desktop tagged NoStandBy is skipped whatever the tag's
                                    // value is.
                                    if (workSpace.WorkspaceTags.Any(x => x.TagName == "NoStandBy"))
                                    {
                                        continue;
                                    }

                                    try
                                    {
                                        // Every tag on the primary is copied as a key and value
                                        // pair onto the standby request, including any tag that is
                                        // not NoStandBy.
                                        var tags = new List<Amazon.WorkSpaces.Model.Tag>();
                                        foreach (var dxh in workSpace.WorkspaceTags)
                                        {
                                            var tag = new Amazon.WorkSpaces.Model.Tag
                                            {
                                                Key = dxh.TagName,
                                                Value = dxh.TagValue
                                            };
                                            tags.Add(tag);
                                        }

                                        // This is the default volume key alias. It is replaced
                                        // only when custom keys are on and the standby directory's
                                        // account row holds a non-empty key.
                                        var volumeKeyArn = "alias/aws/workspaces";
                                        if (settings.CustomKMSKey)
                                        {

                                            var accountSetting = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == d.StandByDirectoryId);
                                            // A missing account row or a null key skips this
                                            // desktop with a file entry. An empty-string key
                                            // passes this check and keeps the default alias; for
                                            // example, a `KMSKey` of "" leaves `volumeKeyArn` as
                                            // "alias/aws/workspaces".
                                            if (accountSetting?.KMSKey == null)
                                            {
                                                _amazonCoreService.WriteToFile($"SS924 WorkSpace not created, custom KMS Key Missing {d.StandByDirectoryId} " + DateTime.Now.ToString());
                                                continue;
                                            }
                                            if (!string.IsNullOrEmpty(accountSetting.KMSKey))
                                            {
                                                volumeKeyArn = accountSetting.KMSKey;
                                            }

                                        }
                                        var standByWorkSpaces = new List<StandbyWorkspace>();

                                        var standBy = new StandbyWorkspace()
                                        {
                                            DirectoryId = d.StandByDirectoryId,
                                            PrimaryWorkspaceId = workSpace.WorkSpId,
                                            Tags = tags,
                                            VolumeEncryptionKey = volumeKeyArn,
                                            DataReplication = DataReplication.NO_REPLICATION
                                        };
                                        // Standby desktops get no data replication unless the
                                        // primary directory has `ReplicateToStandBy` set. In that
                                        // case the primary becomes the replication source.
                                        if (d.ReplicateToStandBy)
                                        {
                                            standBy.DataReplication = DataReplication.PRIMARY_AS_SOURCE;
                                        }
                                        standByWorkSpaces.Add(standBy);

                                        var request = new CreateStandbyWorkspacesRequest
                                        {
                                            PrimaryRegion = d.DirectoryRegion,
                                            StandbyWorkspaces = standByWorkSpaces
                                        };


                                        try
                                        {
                                            _amazonCoreService.WriteToFile($"Requesting Standby WorkSpace for {workSpace.WorkSpId} " + DateTime.Now.ToString());

                                            var results = await client.CreateStandbyWorkspacesAsync(request);

                                            var workspaceId = "";
                                            if (results.PendingStandbyRequests.Any())
                                            {
                                                _amazonCoreService.WriteToFile("Creating Standby WorkSpace started for " + results.PendingStandbyRequests[0].WorkspaceId + " " + DateTime.Now.ToString());

                                                workspaceId = results.PendingStandbyRequests.FirstOrDefault().WorkspaceId;
                                                _amazonCoreService.AddAudit($"Create Standby WorkSpace started for {workSpace.WorkSpId}", workspaceId, results.PendingStandbyRequests[0].UserName);

                                                _amazonCoreService.WriteToFile("Creation of Standby WorkSpace " + workspaceId + " Pending " + DateTime.Now.ToString());
                                            }
                                            // When a request fails for any reason other than an
                                            // existing standby, the failure is audited and the
                                            // `break` stops all further desktops of this directory
                                            // for this run.
                                            if (results.FailedStandbyRequests.Count >= 1)
                                            {
                                                var f = results.FailedStandbyRequests.FirstOrDefault();
                                                // A standby that already exists is treated as done
                                                // without an audit entry; the loop moves on to the
                                                // next desktop of this directory.
                                                if (f.ErrorMessage.Contains("already exists"))
                                                {
                                                    continue;
                                                }

                                                _amazonCoreService.AddAudit("Create StandbyWorkSpace Failed " + f.ErrorCode + " " + f.ErrorMessage + " ", workSpace.WorkSpId, workSpace.Username);
                                                _amazonCoreService.WriteToFile("AS 6711 Creating Standby WorkSpace Failed for " + workSpace.WorkSpId + " " + f.ErrorCode + " " + f.ErrorMessage + " " + DateTime.Now.ToString());
                                                break;
                                            }

                                            // When both the pending list and the failed list are
                                            // empty, `FirstOrDefault` is null and this line
                                            // throws. The catch below logs it, no `break` is
                                            // reached, and the loop tries the next desktop.
                                            if (results.PendingStandbyRequests.FirstOrDefault().State == WorkspaceState.PENDING)
                                            {
                                                // The standby id is saved on the primary first. Once
                                                // it is stored, the filter at the top of this method
                                                // excludes the primary from later runs.
                                                workSpace.SecondaryWorkSpId = results.PendingStandbyRequests.FirstOrDefault().WorkspaceId;
                                                db.SaveChanges();
                                                // The standby gets its own inventory row marked
                                                // `SecondaryWorkSpace`, in the standby directory's
                                                // region, account and code. It uses PENDING
                                                // placeholders until a later refresh fills in the
                                                // real values.
                                                var newWS = new DirectoryWorkspace() { DirectoryId = d.StandByDirectoryId, Username = workSpace.Username, RunningMode = RunningMode.AUTO_STOP, State = "PENDING", WorkSpId = workSpace.SecondaryWorkSpId, Updatetime = DateTime.Now, LastConnect = DateTime.Now, ComputerName = "PENDING", ConnectionState = "PENDING", ComputeTypeName = workSpace.ComputerName, IpAddress = "", Region = sdirectory.DirectoryRegion, RegCode = sdirectory.DirectoryCode, Account = sdirectory.AccountId, CreateDate = DateTime.Now, Email = workSpace.Email, Surname = workSpace.Surname, GivenName = workSpace.GivenName, SecondaryWorkSpace = true };
                                                db.DirectoryWorkspaces.Add(newWS);
                                                db.SaveChanges();
                                            }
                                            else
                                            {
                                                var fles = results.PendingStandbyRequests.FirstOrDefault();
                                                // A request that comes back in another state is only
                                                // audited. The primary keeps an empty
                                                // `SecondaryWorkSpId`, so a later run will ask
                                                // again.
                                                _amazonCoreService.AddAudit("SS922 Standby WorkSpace State was not PENDING, " + fles.State, "", workSpace.WorkSpId);
                                            }
                                            // Whether the standby went PENDING or not, the loop
                                            // stops after this one response, so each directory
                                            // gets at most one new standby request per call.
                                            break;

                                        }
                                        catch (System.Exception ex)
                                        {
                                            // Errors from the service call end up here, and the
                                            // loop moves on to the next desktop of the same
                                            // directory.
                                            await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "CreateMMR", LoggingSeverity.High, ex, "System");
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        _amazonCoreService.WriteToFile("SS987 Error Creating Standby " + ex.Message + " " + DateTime.Now.ToString());
                                        await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "CreateMMR", LoggingSeverity.High, ex, "System");
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    _amazonCoreService.WriteToFile("SS1028 Error Creating Standby " + ex.Message + " " + DateTime.Now.ToString());
                                    await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "CreateMMR", LoggingSeverity.High, ex, "System");
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // This outermost handler covers reading the settings and listing directories. It
                // only writes to file, so such failures never reach the error-handling store.
                _amazonCoreService.WriteToFile("SS1007 Error Creating Standby " + ex.Message + " " + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Sends a single-tag create request for one desktop and returns the service response
        /// without checking its status.
        /// </summary>
        public async Task<CreateTagsResponse> CreateTag(string account, string region, string workspaceId, Tag tag)
        {
            var client = await GetWorkSpaceClient(account, region);

            var listTags = new List<Tag>() { tag };

            var request = new CreateTagsRequest
            {
                ResourceId = workspaceId,
                Tags = listTags
            };

            return await client.CreateTagsAsync(request);
        }

        /// <summary>
        /// Asks the service to build an updated image from the given source image. The response is
        /// discarded, so callers get no new image id.
        /// </summary>
        public async Task CreateUpdatedWorkspaceImage(string account, string region, string id)
        {
            var client = await GetWorkSpaceClient(account, region);

            var request = new CreateUpdatedWorkspaceImageRequest
            {
                SourceImageId = id
            };
            var results = await client.CreateUpdatedWorkspaceImageAsync(request);
        }

        /// <summary>
        /// Removes one tag key from a resource in the service only. Unlike the overload below, the
        /// stored tags in the database are left as they are.
        /// </summary>
        public async Task<DeleteTagsResponse> DeleteTag(string account, string region, string workspaceId, string keyName)
        {
            var client = await GetWorkSpaceClient(account, region);

            var removeKeys = new List<string> { keyName };
            var request = new DeleteTagsRequest
            {
                ResourceId = workspaceId,
                TagKeys = removeKeys
            };

            return await client.DeleteTagsAsync(request);
        }

        /// <summary>
        /// Removes a tag key from a desktop in the service and, only when that call returns HTTP
        /// 200, from the stored tags as well. Any failure is logged and not thrown back to the
        /// caller.
        /// </summary>
        public async Task DeleteTag(string id, int directoryWorkspaceId, string account, string region, string key, string username)
        {
            var awsAccount = _amazonCoreService.GetAccountforWs(account);

            var master = awsAccount.MasterAccount;
            var client = await GetWorkSpaceClient(account, region);
            // For a non-master account, the default client is replaced by one that uses
            // assumed-role credentials. That client uses the standard retry mode with up to 5
            // retries in the requested region.
            if (!master)
            {
                var clientConfig = new AmazonWorkSpacesConfig
                {
                    RetryMode = Amazon.Runtime.RequestRetryMode.Standard,
                    MaxErrorRetry = 5,
                    RegionEndpoint = RegionEndpoint.GetBySystemName(region)
                };
                var cred = await _amazonCoreService.AssumeRole(awsAccount.AccountId, awsAccount.RoleToAssum);
                client = new AmazonWorkSpacesClient(cred, clientConfig);
            }
            try
            {
                var ids = new List<string>() { id };
                var request = new DescribeWorkspacesRequest
                {
                    WorkspaceIds = ids
                };
                var job = await client.DescribeWorkspacesAsync(request);

                // An unknown id yields no desktop, so `ws` is null and the next request throws.
                // The outer catch then logs "Error deleting tag".
                var ws = job.Workspaces.FirstOrDefault();

                var listTags = new List<string>() { key };

                var removeKey = new DeleteTagsRequest
                {
                    ResourceId = ws.WorkspaceId,
                    TagKeys = listTags
                };

                var deleted = await client.DeleteTagsAsync(removeKey);
                if (deleted.HttpStatusCode == HttpStatusCode.OK)
                {
                    _amazonCoreService.WriteToFile($"Tag {key} deleted from WorkSpace {id} by {username}");
                    try
                    {
                        using (var db = _contextFactory.CreateDbContext())
                        {
                            // Every stored row with this desktop id and tag name is removed, so
                            // duplicate rows for the same key all go.
                            var tags = await db.Tags.Where(x => x.DirectoryWorkspaceId == directoryWorkspaceId && x.TagName == key).ToListAsync();

                            db.Tags.RemoveRange(tags);
                            await db.SaveChangesAsync();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // If the database update fails after the service delete succeeded, the
                        // error is only logged. The stored tags then still list a key the desktop
                        // no longer has.
                        _loggingService.CreateLog("Error removing tag from database", "AmazonWorkspaceService", "DeleteTag", LoggingSeverity.High, ex, LogSource.System);
                    }
                }
            }
            catch (System.Exception ex)
            {
                _loggingService.CreateLog("Error deleting tag", "AmazonWorkspaceService", "DeleteTag", LoggingSeverity.High, ex, LogSource.System);
            }
        }

        /// <summary>
        /// Full inventory refresh over every account and region pair: bundles, directories and
        /// desktops, then connection status. A failure for one account and region is logged and
        /// the refresh moves on; the method still returns true.
        /// </summary>
        public async Task<bool> FullUpdateWorkSpaces(string username)
        {
            try
            {
                var regions = await _amazonCoreService.GetAwsRegions();

                var accounts = await _amazonCoreService.GetAccounts();
                foreach (var account in accounts)
                {
                    foreach (var region in regions)
                    {
                        try
                        {
                            // Bundles are refreshed for every account and region pair before
                            // directories are fetched, even where the pair has no directories.
                            var client = await GetWorkSpaceClient(account.AccountId, region);
                            UpdateAwsBundles(client, account.AccountId);
                            var job = await GetAwsDirectories(client, account.AccountId, region);
                            // Directory and desktop updates run only when the pair has at least
                            // one directory.
                            if (job.Directories.Count >= 1)
                            {
                                UpdateDirectories(job, region, account.AccountId);
                                await BatchFullUpdateWorkSpaces(job, client, account.AccountId);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            _loggingService.CreateLog(ex.Message, "AmazonWorkspaceService", "FullUpdateWorkSpaces", LoggingSeverity.High, ex, LogSource.System);
                        }
                    }
                }
                // Connection status is refreshed once, after all pairs are done, even when some
                // pairs failed above.
                await BatchUpdateConnectionStatus(username);
            }
            catch (System.Exception ex)
            {
                _loggingService.CreateLog(ex.Message, "AmazonWorkspaceService", "FullUpdateWorkSpaces", LoggingSeverity.High, ex, LogSource.System);
            }
            return true;
        }
        /// <summary>
        /// Collects usage hours for the previous calendar day for every stored desktop, grouped by
        /// account and region. A month with no records is backfilled first.
        /// </summary>
        public async Task GetAllHours()
        {
         
            try
            {
                // The target day is yesterday's date. For example, a run on the 1st of a month
                // works on the last day of the previous month.
                var yesterday = DateTime.Today;
                yesterday =yesterday.AddDays(-1);
                DateTime date = yesterday.Date;

                using (var db = _contextFactory.CreateDbContext())
                {
                    var accounts = db.AWSAccounts.ToList();
                    var regions = db.Regions.ToList();
                    foreach (var account in accounts)
                    {
                        foreach (var region in regions)
                        {
                            var workspaces = db.DirectoryWorkspaces.Where(x => x.Account == account.AccountId && x.Region == region.SystemName).ToList();
                            var ws = workspaces.FirstOrDefault();
                            var wsId = "";
                            if (ws != null) { 
                                wsId = workspaces.FirstOrDefault().WorkSpId;
                               
                                // The first stored desktop of the pair is used as a probe. If the
                                // connection test fails, every desktop in that account and region
                                // is skipped for this run.
                                var worked = await TestConnection(account.AccountId, region.SystemName, wsId);
                                if (worked)
                                {
                                    var checkWS = workspaces.FirstOrDefault().WorkSpId;
                                    var thisMonth = date.Month;
                                    var thisYear = date.Year;
                                    //if not got any records for this month, backpopulate the hours
                                    if (!db.DorlafenHours.Any(x => x.WorkspaceID == checkWS && x.Date.Year == thisYear && x.Date.Month == thisMonth && x.AccountId == account.AccountId) && date.Day != 1)
                                    {
                                        await BackPopulateHours(account.AccountId, region.SystemName, thisYear, thisMonth, date.Day, db);
                                    }
                                    foreach (var workspace in workspaces)
                                    {
                                        try
                                        {
                                            // Hours are fetched before the summary record is
                                            // written, and both share this context. A failure for
                                            // one desktop is written to file and the next desktop
                                            // is still processed.
                                            await GetHoursInUse(account.AccountId, region.SystemName, workspace.WorkSpId, date, db);
                                            await SummaryRecord(account.AccountId, region.SystemName, workspace.WorkSpId, date, workspace, db);
                                        }
                                        catch (System.Exception ex)
                                        {
                                            _amazonCoreService.WriteToFile($"SS1163 Error Getting hours for {workspace.WorkSpId} {ex.Message } {DateTime.Now.ToString()}");
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors outside the per-desktop loop, such as a failed connection test or
                // backfill, end the whole run. They are written to both the file and the log.
                _amazonCoreService.WriteToFile("SS1173 Error Gettign All hours " + ex.Message + " " + DateTime.Now.ToString());
                _loggingService.CreateLog(ex.Message, "AmazonWorkspaceService", "GetAllHours", LoggingSeverity.High, ex, LogSource.System);
            }
        }
    }
}
