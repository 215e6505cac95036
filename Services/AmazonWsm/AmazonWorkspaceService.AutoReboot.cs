/*
 * Manages Amazon WorkSpaces desktops and the portal database: listing desktops an admin may see,
 * creating desktops for AutoProvision profiles, back-filling usage hours, and hourly automatic
 * reboots. Desktop rows in WsmContext supply account, region, reboot hour and tags, and the AWS
 * calls use a WorkSpaces client built for that account and region. Reboots are sent in groups of
 * 25 per account and region pair. Stopped AUTO_STOP desktops are started first, and a Hangfire job
 * reboots them ten minutes later. Most methods catch their own exceptions and log them instead of
 * throwing.
 */
using Amazon;
using Amazon.DirectoryService;
using Amazon.DirectoryService.Model;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Models;
using Models.Context;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
/// <summary>
/// Picks a single scope for the admin from the claims of all their roles, checked in priority order
/// Tag, Directory, Region, Account. Only the first claim type present filters the rows. For
/// example, roles holding Region "us-east-1" and an Account claim get only the region filter. A Tag
/// claim, like having no scope claim at all, returns every desktop.
/// </summary>
public async Task<List<DirectoryWorkspace>> WorkSpacesForAdmin(WsmContext db, string adminName)
{
    List<DirectoryWorkspace> results = new List<DirectoryWorkspace>();
    var adminUserId = db.Users.Where(x => x.UserName == adminName).FirstOrDefault().Id;
    // Role ids are read into memory so the next query can turn the Any over them into an IN filter
    // on RoleId.
    var userRoles = await db.UserRoles.Where(x => x.UserId == adminUserId).Select(x => x.RoleId).ToListAsync();
    var roleClaims = await db.RoleClaims.Where(x => userRoles.Any(y => y == x.RoleId)).ToListAsync();
    // The claim values are split in memory from the single list of role claims loaded above, so no
    // further database round trips are needed.
    List<string> directories = roleClaims.Where(x => x.ClaimType == "Directory").Select(x => x.ClaimValue).ToList();
    var regions = roleClaims.Where(x => x.ClaimType == "Region").Select(x => x.ClaimValue).ToList();
    var accounts = roleClaims.Where(x => x.ClaimType == "Account").Select(x => x.ClaimValue).ToList();
    if (roleClaims.Any(x => x.ClaimType == "Tag"))
    {
        results = await db.DirectoryWorkspaces.ToListAsync();
    }
    else if (roleClaims.Any(x => x.ClaimType == "Directory"))
    {
        results = await db.DirectoryWorkspaces.Where(x => directories.Contains(x.DirectoryId)).ToListAsync();
    }
    else if (roleClaims.Any(x => x.ClaimType == "Region"))
    {
        results = await db.DirectoryWorkspaces.Where(x => regions.Contains(x.Region)).ToListAsync();
    }
    else if (roleClaims.Any(x => x.ClaimType == "Account"))
    {
        results = await db.DirectoryWorkspaces.Where(x => accounts.Contains(x.Account)).ToListAsync();
    }
    else
    {
        results = await db.DirectoryWorkspaces.ToListAsync();
    }

    return results;
}

/// <summary>
/// Uses its own short-lived context, and ToList runs the query before the context is disposed, so
/// the returned rows are detached from any live context.
/// </summary>
public List<DirectoryWorkspace> WorkSpacesForSchedule(string account)
{
    List<DirectoryWorkspace> results = new List<DirectoryWorkspace>();
    using (WsmContext db = _contextFactory.CreateDbContext())
    {
        results = db.DirectoryWorkspaces.Where(x => x.Account == account).ToList();
    }

    return results;
}

        /// <summary>
        /// Builds an application/x-www-form-urlencoded body, escaping each key and value
        /// separately. For example, {"a b": "c&amp;d"} becomes "a%20b=c%26d", and an empty
        /// dictionary gives an empty string.
        /// </summary>
        private static string GetUrlEncodedFormData(Dictionary<string, string> formData)
        {
            var encodedFormDataList = new List<string>();

            foreach (var kvp in formData)
            {
                var encodedKey = Uri.EscapeDataString(kvp.Key);
                var encodedValue = Uri.EscapeDataString(kvp.Value);
                encodedFormDataList.Add($"{encodedKey}={encodedValue}");
            }

            return string.Join("&", encodedFormDataList);
        }
        /// <summary>
        /// Creates a desktop for a member of an AutoProvision profile's group, as SnowCreate does,
        /// with the profile's tags on the request and its id on the new row (ApProfileId). Returns
        /// an empty string on success, otherwise the reason.
        /// </summary>
        public async Task<string> AutoProvisionWorkSpace(string samaccount, string directoryid, string bundleid, string mode, bool root, bool user, int id, WsmContext db)
        {
            try
            {
                // Skipping when the user already has a desktop in this directory stops repeated
                // provisioning runs from creating duplicates.
                if (await GetWorkSpaceExists(directoryid, samaccount))
                {
                    return "WorkSpace Exists";
                }
                var dirRegion = db.Directories.FirstOrDefault(x => x.DirectoryId == directoryid);
                // A profile can still point at a directory that no longer has a row. That case is
                // audited and stops here before any AWS call.
                if (dirRegion == null)
                {
                    _amazonCoreService.AddAudit("Auto Provision Suspended, Request for deleted Directory ", directoryid, samaccount);
                    return "Error Provisiong WorkSpaces";
                }
                // The domain prefix is removed from the user name: "CORP\jsmith" becomes "jsmith",
                // and a name with no backslash is kept whole, because LastIndexOf returns -1 and
                // the substring then starts at 0. Tag values "{{date}}" and "{{DD-MMM-YYYY}}" are
                // replaced with today's date in the current culture's short form or in
                // day-abbreviated month-year form. All other tag values are copied as they are.
                WorkspaceRequest request = new()
                {
                    BundleId = bundleid,
                    DirectoryId = directoryid,
                    UserName = samaccount.Substring(samaccount.LastIndexOf("\\") + 1),
                    WorkspaceProperties = new WorkspaceProperties { RunningMode = mode },
                    Tags = db.AutoProvisionTags.Where(x => x.ProfileId == id).AsEnumerable().Select(t => new Amazon.WorkSpaces.Model.Tag { Key = t.TagName, Value = t.TagValue == "{{date}}" ? DateTime.Today.ToShortDateString() : t.TagValue == "{{DD-MMM-YYYY}}" ? DateTime.Today.ToString("dd-MMM-yyyy") : t.TagValue }).ToList()
                };
                // Encryption is set only if root or user volume encryption is asked for. A
                // directory account's own KMS key is used only when the CustomKMSKey setting is
                // on. A missing or empty key falls back to the AWS-managed WorkSpaces alias.
                if (root || user)
                {
                    string kmskey = db.CustomSettings.FirstOrDefault().CustomKMSKey ? db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryid).KMSKey : null;
                    request.RootVolumeEncryptionEnabled = root;
                    request.UserVolumeEncryptionEnabled = user;
                    request.VolumeEncryptionKey = string.IsNullOrEmpty(kmskey) ? "alias/aws/workspaces" : kmskey;
                }
                AmazonWorkSpacesClient client = await GetWorkSpaceClient(dirRegion.AccountId, dirRegion.DirectoryRegion);
                CreateWorkspacesResponse response = null;
                int Retries = 1;
                // Only throttling errors whose message contains "Rate exceeded" are retried, each
                // after a wait from GetSleep for that attempt, up to MaxRetries attempts. Any
                // other exception goes to the outer catch, which returns its message.
                while (response == null && Retries <= MaxRetries)
                {
                    try
                    {
                        response = await client.CreateWorkspacesAsync(new CreateWorkspacesRequest { Workspaces = new List<WorkspaceRequest> { request } });
                    }
                    catch (Exception ex) when (ex.Message.Contains("Rate exceeded"))
                    {
                        Thread.Sleep(_amazonCoreService.GetSleep(Retries, dirRegion.AccountId, dirRegion.DirectoryRegion));
                        Retries++;
                    }
                }
                // Only one desktop is requested, so the first failed entry holds the whole
                // outcome, and its message becomes the return value.
                if (response.FailedRequests.Count >= 1)
                {
                    string errormessage = response.FailedRequests[0].ErrorMessage;
                    _amazonCoreService.AddAudit("Auto Provision WorkSpace Failed " + errormessage, "", samaccount);
                    _amazonCoreService.WriteToFile("Auto Provision WorkSpace Failed for " + samaccount + " " + errormessage + " " + DateTime.Now.ToString());
                    return errormessage;
                }
                string wsid = response.PendingRequests[0].WorkspaceId;
                var aduser = _amazonActiveDirectoryService.FindADUser(samaccount, directoryid);
                // The Step 4 task lets CheckTasks send the welcome mail once the desktop is ready.
                db.PortalTasks.Add(new PortalTask { UpdateTime = DateTime.Now, Step = 4, UserName = samaccount, DirectoryId = directoryid, RunningMode = mode, BundleId = bundleid, CreateWorkpace = true, WorkSpaceCreated = true, Email = aduser.Email, Surname = aduser.LastName, FirstName = aduser.FirstName, Initiator = "Auto Provision", workspaceid = wsid, Account = dirRegion.AccountId });
                // The new row stores "PENDING" placeholders until the desktop's real details are
                // known. ApProfileId links the row to the provisioning profile. Both new rows are
                // saved together by the single SaveChangesAsync below.
                db.DirectoryWorkspaces.Add(new DirectoryWorkspace { DirectoryId = directoryid, Username = samaccount, RunningMode = mode, BundleId = bundleid, State = "PENDING", WorkSpId = wsid, Updatetime = DateTime.Now, LastConnect = DateTime.Now, ComputerName = "PENDING", ComputeTypeName = "PENDING", IpAddress = "PENDING", Region = dirRegion.DirectoryRegion, RegCode = "PENDING", Account = dirRegion.AccountId, CreateDate = DateTime.Now, Email = aduser.Email, GivenName = aduser.FirstName, Surname = aduser.LastName, ApProfileId = id });
                await db.SaveChangesAsync();
                _reportService.LogCreation(wsid, samaccount);
                _amazonCoreService.AddAudit("Auto Provision WorkSpace started for " + samaccount, wsid, samaccount);
                _amazonCoreService.WriteToFile("Auto Provision WorkSpace " + wsid + " Pending for " + samaccount + " " + DateTime.Now.ToString());
                // An empty string means success. Callers must tell this apart from "WorkSpace
                // Exists" and from error text.
                return "";
            }
            catch (Exception ex)
            {
                await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "AutoProvisionWorkSpace", LoggingSeverity.High, ex, "System");
                return ex.Message;
            }
        }

        /// <summary>
        /// Wraps the public overload with its own context from the factory, which is disposed only
        /// after the awaited call finishes.
        /// </summary>
        private async Task<string> AutoProvisionWorkSpace(string samaccount, string directoryid, string bundleid, string mode, bool root, bool user, int id)
        {
           using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return await AutoProvisionWorkSpace(samaccount, directoryid, bundleid, mode, root, user, id, db);
            }
            }

        /// <summary>
        /// Records the hours of days 1 to day - 1 of the month, as GetAllHours does for the day
        /// before today, for each desktop of the account and region with no record for that day.
        /// </summary>
        private async Task BackPopulateHours(string account, string region, int year, int month, int day, WsmContext db)
        {
            foreach (var workspace in db.DirectoryWorkspaces.Where(x => x.Account == account && x.Region == region).ToList())
            {
                // The loop runs for days 1 through day - 1. For example, day = 4 covers the 1st,
                // 2nd and 3rd, and day = 1 does nothing.
                for (int d = 1; d < day; d++)
                {
                    DateTime date = new DateTime(year, month, d);
                    // Checking for an existing record for this desktop, date and account lets
                    // reruns fill only the gaps instead of duplicating hours.
                    if (!db.DorlafenHours.Any(x => x.WorkspaceID == workspace.WorkSpId && x.Date == date && x.AccountId == account))
                    {
                        await GetHoursInUse(account, region, workspace.WorkSpId, date, db);
                        await SummaryRecord(account, region, workspace.WorkSpId, date, workspace, db);
                    }
                }
            }
        }

        /// <summary>
        /// Handles desktops that are AVAILABLE, of any running mode, whose Reboothour equals the
        /// current local hour. It leaves out any tagged NoReboot or rebooted within the last
        /// 23:59:59. For example, a reboot 23 hours ago is skipped, and one exactly 24 hours ago
        /// qualifies. A desktop with no LastReboot always qualifies.
        /// </summary>
        private async Task BatchAutoRebootAllwaysOn(WsmContext db)
        {
            DateTime now = DateTime.Now;
            int currentHour = now.Hour;
            List<DirectoryWorkspace> rebootList = new List<DirectoryWorkspace>();
            try
            {
                var config = db.PortalConfiguration.FirstOrDefault();
                // If there is no configuration row, the null access throws, and the outer catch
                // logs the failure, so no reboot happens.
                if (config.Reboot)
                {
                    var always_on_list = await db.DirectoryWorkspaces.Include(x => x.WorkspaceTags).Where(x => x.State == "AVAILABLE" && x.Reboothour == currentHour).ToListAsync();
                    foreach (var workspace in always_on_list)
                    {
                        // Errors are caught per desktop, so one bad row is logged and the rest are
                        // still checked.
                        try
                        {
                            if (!workspace.WorkspaceTags.Any(y => y.TagName == "NoReboot"))
                            {
                                if (workspace.LastReboot != null)
                                {
                                    now = DateTime.Now;
                                    TimeSpan? timeSinceLastReboot = now - workspace.LastReboot;
                                    TimeSpan midnight = new TimeSpan(23, 59, 59);
                                    if (timeSinceLastReboot > midnight)
                                    {
                                        rebootList.Add(workspace);
                                    }
                                }
                                else
                                {
                                    rebootList.Add(workspace);
                                }
                            }
                        }
                        catch
                        {
                            _amazonCoreService.WriteToFile("AutoReboot Schedule Failed for " + workspace.WorkSpId + " " + DateTime.Now.ToString());
                        }
                    }
                    // Each distinct account is paired with each distinct region, and the filter
                    // below keeps only desktops matching both, because a client is built per
                    // account and region.
                    var accountList = rebootList.Select(x => x.Account).Distinct().ToList();
                    var regionList = rebootList.Select(x => x.Region).Distinct().ToList();
                    foreach (var account in accountList)
                    {
                        foreach (var region in regionList)
                        {
                            var subList = rebootList.Where(x => x.Account == account && x.Region == region).ToList();
                            // batch the workspaces into 25 item lists
                            foreach (IEnumerable<DirectoryWorkspace> ctx in subList.Batch(25))
                            {
                                List<RebootRequest> rlist = new List<RebootRequest>();
                                foreach (DirectoryWorkspace dw in ctx)
                                {
                                    rlist.Add(new RebootRequest { WorkspaceId = dw.WorkSpId });
                                }
                                await RebootBatch(account, region, rlist);
                            }
                        }
                    }
                    _amazonCoreService.WriteToFile("AutoReboot completed " + DateTime.Now.ToString());
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AS5066 AutoReboot failed to complete " + ex.Message + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Same selection rules as the always-on reboot, but only for stopped AUTO_STOP desktops. A
        /// stopped desktop cannot be rebooted, so each batch is started now and rebooted later.
        /// </summary>
        private async Task BatchAutoRebootAutoStop(WsmContext db)
        {
            DateTime now = DateTime.Now;
            int currentHour = now.Hour;
            List<DirectoryWorkspace> rebootList = new List<DirectoryWorkspace>();
            try
            {
                var config = db.PortalConfiguration.FirstOrDefault();
                if (config.Reboot)
                {
                    var auto_stop_list = await db.DirectoryWorkspaces.Include(x => x.WorkspaceTags).Where(x => x.RunningMode == "AUTO_STOP" && x.State == "STOPPED" && x.Reboothour == currentHour).ToListAsync();
                    foreach (var workspace in auto_stop_list)
                    {
                        try
                        {
                            if (!workspace.WorkspaceTags.Any(y => y.TagName == "NoReboot"))
                            {
                                if (workspace.LastReboot != null)
                                {
                                    now = DateTime.Now;
                                    TimeSpan? timeSinceLastReboot = now - workspace.LastReboot;
                                    TimeSpan midnight = new TimeSpan(23, 59, 59);
                                    if (timeSinceLastReboot > midnight)
                                    {
                                        rebootList.Add(workspace);
                                    }
                                }
                                else
                                {
                                    rebootList.Add(workspace);
                                }
                            }
                        }
                        catch
                        {
                            _amazonCoreService.WriteToFile("AutoReboot Schedule Failed for " + workspace.WorkSpId + " " + DateTime.Now.ToString());
                        }
                    }
                    var accountList = rebootList.Select(x => x.Account).Distinct().ToList();
                    var regionList = rebootList.Select(x => x.Region).Distinct().ToList();
                    foreach (var account in accountList)
                    {
                        foreach (var region in regionList)
                        {
                            var subList = rebootList.Where(x => x.Account == account && x.Region == region).ToList();
                            // batch the workspaces into 25 item lists
                            foreach (IEnumerable<DirectoryWorkspace> ctx in subList.Batch(25))
                            {
                                List<RebootRequest> rlist = new List<RebootRequest>();
                                List<StartRequest> start_list = new List<StartRequest>();
                                foreach (DirectoryWorkspace dw in ctx)
                                {
                                    rlist.Add(new RebootRequest { WorkspaceId = dw.WorkSpId });
                                    start_list.Add(new StartRequest { WorkspaceId = dw.WorkSpId });
                                }
                                // The start result is not checked. The reboot is scheduled whether
                                // or not the start succeeded.
                                await BatchStartWorkspace(account, region, start_list, db);
                                now = DateTime.Now;

                                DateTime endtime = now.AddMinutes(10);
                                // Hangfire stores the account, region and request list in its job
                                // storage and calls RebootBatch ten minutes later. That gives the
                                // started desktops time to come up before the reboot.
                                Hangfire.BackgroundJob.Schedule(() => RebootBatch(account, region, rlist), endtime);
                            }
                        }
                        _amazonCoreService.WriteToFile("AutoReboot completed " + DateTime.Now.ToString());
                    }
            }
            }
            catch (Exception ex)
            {

                _amazonCoreService.WriteToFile("AS5066 AutoReboot failed to complete " + ex.Message + DateTime.Now.ToString());
            }

        }

        /// <summary>
        /// Returns the HTTP status of the start call as text, such as "OK", or "Bad Request" after
        /// logging an exception. Starts that AWS rejects for individual desktops do not change this
        /// value.
        /// </summary>
        private async Task<string> BatchStartWorkspace(string account, string region, List<StartRequest> workSpaces, WsmContext db)
        {
            try
            {
                AmazonWorkSpacesClient client = await GetWorkSpaceClient(account, region);
                StartWorkspacesRequest request = new()
                {
                    StartWorkspaceRequests = workSpaces
                };
                var response = await client.StartWorkspacesAsync(request);
                return response.HttpStatusCode.ToString();
            }
            catch (Exception ex)
            {
                await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "BatchStartWorkspace", LoggingSeverity.High, ex, "System");
                return "Bad Request";
            }
        }

        /// <summary>
        /// The first client uses the default credentials and relies on the SDK's retries: up to 5
        /// per call, including throttling. For accounts other than the master account, it is
        /// replaced by one using credentials from the account's assumed role. If the account lookup
        /// or the role assumption throws, the error is logged and the default-credential client is
        /// returned.
        /// </summary>
        private async Task<AmazonDirectoryServiceClient> GetDirectoryServiceClient(string accountId, string region)
        {
            AmazonDirectoryServiceConfig clientConfig = new() { MaxErrorRetry = 5, RegionEndpoint = RegionEndpoint.GetBySystemName(region), ThrottleRetries = true };
            AmazonDirectoryServiceClient client = new(clientConfig);
            try
            {
                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    var account = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == accountId);

                    if (!account.MasterAccount)
                    {
                        SessionAWSCredentials credentials = await _amazonCoreService.AssumeRole(account.AccountId, account.RoleToAssum);
                        client = new(credentials, clientConfig);
                    }
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AS1469 Getting Directory Service client for account " + accountId + " " + ex.Message + " " + DateTime.Now.ToString());
            }

            return client;
        }

        /// <summary>
        /// Describes a single desktop by id. It returns null when AWS returns no match or when the
        /// call throws, and the exception is logged in that case.
        /// </summary>
        private async Task<Amazon.WorkSpaces.Model.Workspace> GetWorkSpace(string account, string region, string workspace)
        {
            try
            {
                List<string> workspaces = new() { workspace };
                DescribeWorkspacesRequest request = new() { WorkspaceIds = workspaces, NextToken = null };
                AmazonWorkSpacesClient client = await GetWorkSpaceClient(account, region);
                DescribeWorkspacesResponse response = await client.DescribeWorkspacesAsync(request);
                Amazon.WorkSpaces.Model.Workspace result = response.Workspaces.FirstOrDefault();
                return result;
            }
            catch (Exception ex)
            {
                await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "GetWorkSpace", LoggingSeverity.High, ex, "System");
                return null;
            }
        }

    }
}
