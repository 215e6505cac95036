using Amazon;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using ClosedXML.Excel;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Models;
using Models.Context;
using Newtonsoft.Json.Linq;
using Services.ActiveDirectory;
using System.Collections.Concurrent;
using System.Net;
using ILoggingService = Services.ILoggingService;
namespace Services.AmazonWsm
{
    /// <summary>
    /// Provides services for managing Amazon Workspaces, including creation, modification, and termination of Workspaces.
    /// Also includes methods for retrieving Workspace information and performing various Workspace operations.
    /// </summary>
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        /// <summary>
        /// Updates information about a specific AWS WorkSpace in the local database based on the newest data from AWS.
        /// </summary>
        /// <param name="db">The WsmContext containing the database connection.</param>
        /// <param name="newinfo">The latest information about the AWS WorkSpace.</param>
        /// <param name="accountId">The AWS account ID associated with the WorkSpace.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        private async Task UpdateWorkspaceInfo(WsmContext db, Workspace newinfo, string accountId)
        {
            // Refresh only updates desktops already in the inventory; an unknown id returns
            // without adding a record, so new desktops never enter the table through this path.
            DirectoryWorkspace? oldinfo = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == newinfo.WorkspaceId);
            if (oldinfo is null)
            {
                return;
            }
            Models.Directory? directory = await db.Directories.FirstOrDefaultAsync(x => x.DirectoryId == newinfo.DirectoryId);
            DirectoryAccount? directoryAccount = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == newinfo.DirectoryId);
            string? netbios = directoryAccount?.NetBios;
            // Only update RegCode if we have a non-empty DirectoryCode - preserve existing value otherwise
            if (directory != null && !string.IsNullOrEmpty(directory.DirectoryCode))
            {
                oldinfo.RegCode = directory.DirectoryCode;
            }
            oldinfo.ComputerName = newinfo.ComputerName;
            oldinfo.IpAddress = newinfo.IpAddress;
            oldinfo.BundleId = newinfo.BundleId;
            oldinfo.ErrorMessage = newinfo.ErrorMessage;
            // Every refresh overwrites these fields with the provider's values, so any local edit
            // to them lasts only until the next refresh.
            oldinfo.RunningMode = newinfo.WorkspaceProperties.RunningMode;
            oldinfo.ComputeTypeName = newinfo.WorkspaceProperties.ComputeTypeName;
            oldinfo.State = newinfo.State;
            oldinfo.Updatetime = DateTime.Now;
            oldinfo.RootVolume = newinfo.WorkspaceProperties.RootVolumeSizeGib;
            oldinfo.UserVolume = newinfo.WorkspaceProperties.UserVolumeSizeGib;
            oldinfo.Account = accountId;
            // Only the first protocol in the provider's list is stored; a desktop with several
            // protocols is recorded as that one.
            oldinfo.Protocol = newinfo.WorkspaceProperties.Protocols.FirstOrDefault();
            // OriginalType is set once, from the first refresh that finds it empty, and later
            // compute-size changes leave it alone. It keeps the size the desktop first had.
            if (oldinfo.OriginalType is null)
            {
                oldinfo.OriginalType = newinfo.WorkspaceProperties.ComputeTypeName;
            }
            // Records without a reboot hour get 3 as a default; a value already set is never
            // replaced here.
            if (oldinfo.Reboothour is null)
            {
                oldinfo.Reboothour = 3;
            }
            // The auto-stop timeout is copied only in AUTO_STOP mode, so an ALWAYS_ON desktop
            // keeps its last known timeout rather than losing it.
            if (newinfo.WorkspaceProperties.RunningMode == "AUTO_STOP")
            {
                oldinfo.AutoStopMinutes = newinfo.WorkspaceProperties.RunningModeAutoStopTimeoutInMinutes;
            }
            // With no related desktops the SecondaryWorkSpace flag keeps its previous value. When
            // a related desktop exists, only the first one is inspected: a STANDBY partner marks
            // this record as the primary, and any other type marks it as secondary.
            if (newinfo.RelatedWorkspaces.Any())
            {
                if (newinfo.RelatedWorkspaces.FirstOrDefault()?.Type == "STANDBY")
                {
                    oldinfo.SecondaryWorkSpace = false;
                }
                else
                {
                    oldinfo.SecondaryWorkSpace = true;
                }
            }

        }

        /// <summary>
        /// Handles the case where a Workspace is no longer present in the AWS Workspace.
        /// </summary>
        /// <param name="db">The WsmContext containing the database connection.</param>
        /// <param name="workspaceId">The ID of the Workspace that is no longer found.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        private async Task HandleWorkspaceNotFound(WsmContext db, string workspaceId)
        {

            // Deletion depends on CheckIfOkToRemove, so a desktop missing from one describe call
            // is not dropped unless that check agrees.
            if (await CheckIfOkToRemove(workspaceId))
            {
                DirectoryWorkspace? workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == workspaceId);
                if (workspace != null)
                {
                    // The deletion is logged before Remove, while the record's id and username are
                    // still available.
                    _reportService.LogDeletion(workspace.WorkSpId, workspace.Username);
                    // Remove is only tracked here; the row leaves the database when the caller
                    // runs SaveChangesAsync.
                    db.DirectoryWorkspaces.Remove(workspace);
                    _loggingService.CreateLog($"WorkSpace removed from DB, not found: {workspaceId}",
                        "AmazonWorkspaceService", "BatchUpdateWorkspaces", LoggingSeverity.Warning);
                    _amazonCoreService.WriteToFile("WorkSpace removed from DB, not found " + workspaceId + " " + DateTime.Now.ToString());
                }
            }
        }

        /// <summary>
        /// Performs a comprehensive update of all WorkSpaces in the database for a given admin user.
        /// </summary>
        /// <param name="username">The username of the admin user.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task BatchUpdateWorkSpaces(string username)
        {
            List<DirectoryWorkspace> adminWorkspaceList = await WorkSpacesForAdmin(username);
            List<AWSAccount> awsAccounts = await _amazonCoreService.GetAccounts();
            List<string> regions = await _amazonCoreService.GetAwsRegions();
            foreach (var account in awsAccounts)
            {
                // Credentials are obtained once per account and reused for every region. The
                // master account uses the service's default credentials, so null is passed for it.
                SessionAWSCredentials? accountCreds = account.MasterAccount
                    ? null
                    : await _amazonCoreService.AssumeRole(account.AccountId, account.RoleToAssum);
                if (!account.MasterAccount && accountCreds == null)
                {
                    continue;
                }
                foreach (var region in regions)
                {
                    List<DirectoryWorkspace> parsedList = adminWorkspaceList
                        .Where(x => x.Account == account.AccountId && x.Region == region)
                        .ToList();

                    // Region and account pairs with no desktops for this admin skip client
                    // creation entirely.
                    if (parsedList.Any())
                    {
                        var config = new AmazonWorkSpacesConfig
                        {
                            MaxErrorRetry = 5,
                            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
                            ThrottleRetries = false,
                        };

                        // One client is built per account and region, because the endpoint comes
                        // from the region.
                        using var client = account.MasterAccount
                            ? new AmazonWorkSpacesClient(config)
                            : new AmazonWorkSpacesClient(accountCreds, config);

                        // A single context serves every batch in this region. Changes tracked
                        // before an exception in one batch stay in the context and are written by
                        // the next batch's SaveChangesAsync.
                        using var db = _contextFactory.CreateDbContext();
                        // Batches of 25 match the largest number of ids that DescribeWorkspaces
                        // accepts in one request. For example, 60 desktops become calls of 25, 25
                        // and 10.
                        foreach (var batch in BatchHelper.Batch(parsedList, 25))
                        {
                            List<string> workspaceIds = batch.Select(x => x.WorkSpId).ToList();
                            try
                            {
                                DescribeWorkspacesRequest request = new DescribeWorkspacesRequest { WorkspaceIds = workspaceIds };
                                DescribeWorkspacesResponse response = await client.DescribeWorkspacesAsync(request);

                                //check that the request went well
                                if (response.HttpStatusCode != HttpStatusCode.OK)
                                {
                                    _loggingService.CreateLog("Bad Request when describing workspaces", "AmazonWorkSpacesService", "BatchUpdateWorkSpaces", LoggingSeverity.Warning);
                                    continue;
                                }

                                // Each id that was asked for is looked up in the response. An id
                                // the provider did not return is treated as a desktop that no
                                // longer exists.
                                foreach (string workspaceId in workspaceIds)
                                {
                                    var allworkspace = response.Workspaces.FirstOrDefault(x => x.WorkspaceId == workspaceId);
                                    if (allworkspace is null)
                                    {
                                        await HandleWorkspaceNotFound(db, workspaceId);
                                    }
                                    else
                                    {
                                        await UpdateWorkspaceInfo(db, allworkspace, account.AccountId);
                                    }
                                }
                                await db.SaveChangesAsync();
                            }
                            catch (Exception ex)
                            {
                                _loggingService.CreateLog(ex.Message, "AmazonWorkspaceService", "BatchUpdateWorkSpaces", LoggingSeverity.Error, ex);
                                continue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs a comprehensive update of all WorkSpaces in the database for a specific user and AWS account.
        /// </summary>
        /// <param name="username">The username of the user to update workspaces for.</param>
        /// <param name="region">The AWS region to update workspaces for.</param>
        /// <param name="account">The AWS account ID to update workspaces for.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task BatchUpdateWorkSpaces(string username, string region, string account)
        {
            using (var ctx = _contextFactory.CreateDbContext())
            {
                var configuration = ctx.PortalConfiguration.FirstOrDefault();
                var workspaces = ctx.DirectoryWorkspaces.Where(x => x.Username == username).ToList();
                // Each desktop gets its own describe call, using an account object that carries
                // only its AccountId. The client is looked up by that id and the desktop's own
                // region.
                foreach (var w in workspaces)
                {
                    AWSAccount awsAccount = new AWSAccount()
                    {
                        AccountId = w.Account,
                    };
                    await UpdateWorkSpaces(true, new List<DirectoryWorkspace> { w }, awsAccount, w.Region, ctx);
                }
            }
        }

        public async Task UpdateWorkspace(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == id);
                if (workspace is null)
                {
                    return;
                }
                // The account row is matched on the desktop's stored account id; its MasterAccount
                // flag is passed through to UpdateWorkSpaces.
                var account = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == workspace.Account);

                await UpdateWorkSpaces(account.MasterAccount, new List<DirectoryWorkspace>() { workspace }, account, workspace.Region, db);

            }
        }

        /// <summary>
        /// All given ids go into a single DescribeWorkspaces request, so callers pass small sets;
        /// the callers shown pass one desktop. Exceptions are not caught here and reach the caller,
        /// and nothing is saved when one is thrown.
        /// </summary>
        public async Task UpdateWorkSpaces(bool master, IEnumerable<DirectoryWorkspace> ws, AWSAccount awsAccount, string region, WsmContext db)
        {

            using var client = await GetWorkSpaceClient(awsAccount.AccountId, region);
            List<string> workspaceIds = ws.Select(x => x.WorkSpId).ToList();
            DescribeWorkspacesRequest request = new DescribeWorkspacesRequest { WorkspaceIds = workspaceIds };
            DescribeWorkspacesResponse response = await client.DescribeWorkspacesAsync(request);
            foreach (string workspaceId in workspaceIds)
            {
                var allworkspace = response.Workspaces.FirstOrDefault(x => x.WorkspaceId == workspaceId);
                if (allworkspace is null)
                {
                    await HandleWorkspaceNotFound(db, workspaceId);
                }
                else
                {
                    await UpdateWorkspaceInfo(db, allworkspace, awsAccount.AccountId);
                }
            }
            await db.SaveChangesAsync();
        }




        #region  Workspace functions
        /// <summary>
        /// Moves a Workspace from its current region to a new region by stopping the Workspace, changing its region, and starting it again in the new region.
        /// </summary>
        /// <param name="id">The ID of the Workspace to move.</param>
        /// <param name="db">The WsmContext containing the database connection.</param>
        /// <returns>A Task representing the asynchronous operation, returning a string indicating the result of the operation.</returns>
        public async Task<string> BootMove(int id, WsmContext db)
        {
            try
            {
                var ws = await db.DirectoryWorkspaces.FindAsync(id);
                if (ws is null) { return "Unable to find WorkSpace"; }
                // An ALWAYS_ON desktop is first switched to AUTO_STOP. Then the stop runs at 3
                // minutes, the start at 8 minutes and the return to ALWAYS_ON at 15 minutes, so
                // each step is spaced after the one before it. Changing these delays changes that
                // order.
                if (ws.RunningMode == "ALWAYS_ON")
                {
                    await ChangeToAutoStop(id);
                    BackgroundJob.Schedule<AmazonWorkspaceService>((x) => x.StopWorkspace(id), TimeSpan.FromMinutes(3));
                    BackgroundJob.Schedule<AmazonWorkspaceService>((x) => x.StartWorkspace(id), TimeSpan.FromMinutes(8));
                    BackgroundJob.Schedule<AmazonWorkspaceService>((x) => x.ChangeToAllwaysOn(id), TimeSpan.FromMinutes(15));
                }
                else
                {
                    // Other modes are stopped right away, and the start is scheduled 5 minutes
                    // later.
                    await StopWorkspace(id, db);
                    BackgroundJob.Schedule<AmazonWorkspaceService>((x) => x.StartWorkspace(id), TimeSpan.FromMinutes(5));
                }
                // ConnectionState is marked only after every step has been issued or scheduled. If
                // any of them throws, the method returns "Bad Request" and the record is not
                // marked.
                ws.ConnectionState = "BootMove";
                await db.SaveChangesAsync();
            }
            catch (Exception)
            {
                return "Bad Request";
            }
            return "OK";
        }


        /// <summary>
        /// Moves a DirectoryWorkspace to a different machine type by stopping it, updating its machine type, and then starting it again.
        /// </summary>
        /// <param name="id">The ID of the DirectoryWorkspace to move.</param>
        /// <param name="samaccount">The SAM account of the user initiating the machine type change.</param>
        /// <returns>A string indicating the result of the operation.</returns>
        public async Task<string> BootMoveWorkspace(int id, string samaccount)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.DirectoryWorkspaceId == id);
                if (workspace is null) { return "Bad Request"; }

                try
                {
                    // This uses the same sequence as BootMove: switch to AUTO_STOP, then stop at 3
                    // minutes, start at 8 and restore ALWAYS_ON at 15. Here the stop calls the
                    // overloads that take only the id.
                    if (workspace.RunningMode == "ALWAYS_ON")
                    {
                        await ChangeToAutoStop(id);
                        BackgroundJob.Schedule<AmazonWorkspaceService>((x) => x.StopWorkspace(id), TimeSpan.FromMinutes(3));
                        BackgroundJob.Schedule<AmazonWorkspaceService>((x) => x.StartWorkspace(id, samaccount), TimeSpan.FromMinutes(8));
                        BackgroundJob.Schedule<AmazonWorkspaceService>((x) => x.ChangeToAllwaysOn(id), TimeSpan.FromMinutes(15));
                    }
                    else
                    {
                        await StopWorkspace(id);
                        BackgroundJob.Schedule<AmazonWorkspaceService>((x) => x.StartWorkspace(id, samaccount), TimeSpan.FromMinutes(5));
                    }
                    workspace.ConnectionState = "BootMove";
                    await db.SaveChangesAsync();
                    return "OK";
                }
                catch (Exception e)
                {
                    // A failure is recorded in the audit against the requesting account, and the
                    // caller gets "Bad Request" instead of an exception.
                    _amazonCoreService.AddAudit("Boot Move Failed " + e.Message, workspace.WorkSpId, samaccount);
                    return "Bad Request";
                }



            }


        }


        /// <summary>
        /// Changes the Auto-Stop time for a Workspace based on the configuration settings.
        /// </summary>
        /// <param name="id">The ID of the Workspace to change the Auto-Stop time for.</param>
        /// <param name="db">The WsmContext containing the database connection.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task ChangeAutoStopTime(int id, WsmContext db)
        {
            try
            {
                PortalConfiguration configuration = db.PortalConfiguration.FirstOrDefault();
                // The timeout is pushed only when the global auto-stop setting is on and its value
                // is not 0. A missing configuration row throws, and the outer catch logs it.
                if (configuration.GlobalAST && configuration.ASTimeout != 0)
                {
                    var ws = await db.DirectoryWorkspaces.FindAsync(id);
                    // Secondary desktops are skipped, so only the primary of a pair receives the
                    // timeout.
                    if (ws is null || ws.SecondaryWorkSpace)
                    {
                        return;
                    }
                    var client = await GetWorkSpaceClient(ws.Account, ws.Region);
                    WorkspaceProperties properties = new WorkspaceProperties()
                    {
                        RunningModeAutoStopTimeoutInMinutes = configuration.ASTimeout,
                    };
                    ModifyWorkspacePropertiesRequest request = new ModifyWorkspacePropertiesRequest()
                    {
                        WorkspaceProperties = properties,
                        WorkspaceId = ws.WorkSpId,
                    };
                    // An API failure is logged here and not rethrown, so callers always see this
                    // method complete.
                    try
                    {
                        await client.ModifyWorkspacePropertiesAsync(request);
                    }
                    catch (Exception e)
                    {
                        await _amazonCoreService.AddErrorHandling(e.Message, nameof(AmazonWorkspaceService), nameof(ChangeAutoStopTime), LoggingSeverity.Error, e);
                    }
                }
            }
            catch (Exception e)
            {
                await _amazonCoreService.AddErrorHandling(e.Message, nameof(AmazonWorkspaceService), nameof(ChangeAutoStopTime), LoggingSeverity.Error, e);
            }
        }


        /// <summary>
        /// Changes the Running Mode of a Workspace to Always-On.
        /// </summary>
        /// <param name="id">The ID of the Workspace to change the Running Mode for.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task ChangeToAllwaysOn(int id)
        {
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    var ws = db.DirectoryWorkspaces.Find(id);
                    if (ws is not null)
                    {
                        var client = await GetWorkSpaceClient(ws.Account, ws.Region);
                        WorkspaceProperties properties = new WorkspaceProperties()
                        {
                            RunningMode = Amazon.WorkSpaces.RunningMode.ALWAYS_ON,
                        };
                        ModifyWorkspacePropertiesRequest request = new ModifyWorkspacePropertiesRequest()
                        {
                            WorkspaceProperties = properties,
                            WorkspaceId = ws.WorkSpId,
                        };
                        // Only "Rate exceeded" errors are retried, at most MaxRetries times, with
                        // a delay from GetSleep for each attempt. Any other error ends the loop
                        // after a log line.
                        int Retries = 1;
                        while (Retries <= MaxRetries)
                        {
                            try
                            {
                                await client.ModifyWorkspacePropertiesAsync(request);
                                // After a successful call a new jitter value is taken for later
                                // backoff delays.
                                _amazonCoreService.GetNewJitterValue();
                                break; //success, just come out of the loop
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.Contains("Rate exceeded"))
                                {
                                    //do nothing, but wait, and retry
                                    System.Threading.Thread.Sleep(_amazonCoreService.GetSleep(Retries, ws.Account, ws.Region));
                                    Retries++; //increment the retry count by 1
                                }
                                else
                                {
                                    _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 4726 " + ex.Message + " " + DateTime.Now.ToString());
                                    break; //break out of the loop
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }


        public async Task ChangeToAutoStop(int id)
        {
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    var settings = db.PortalConfiguration.FirstOrDefault();
                    var ws = db.DirectoryWorkspaces.Find(id);
                    if (ws is not null)
                    {
                        var client = await GetWorkSpaceClient(ws.Account, ws.Region);
                        WorkspaceProperties properties = new WorkspaceProperties()
                        {
                            RunningMode = Amazon.WorkSpaces.RunningMode.AUTO_STOP,
                        };
                        // The timeout is sent only when a global timeout is set; otherwise only
                        // the mode changes and the timeout already on the desktop stays as it is.
                        if (settings.GlobalAST == true && settings.ASTimeout != 0)
                        {
                            properties.RunningModeAutoStopTimeoutInMinutes = settings.ASTimeout;
                        }
                        ModifyWorkspacePropertiesRequest request = new ModifyWorkspacePropertiesRequest()
                        {
                            WorkspaceProperties = properties,
                            WorkspaceId = ws.WorkSpId,
                        };
                        // Uses the same retry rule as ChangeToAllwaysOn, but waits with
                        // Task.Delay, so the thread is not held during the wait.
                        int Retries = 1;
                        while (Retries <= MaxRetries)
                        {
                            try
                            {
                                await client.ModifyWorkspacePropertiesAsync(request);
                                _amazonCoreService.GetNewJitterValue();
                                break; //success, just come out of the loop
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.Contains("Rate exceeded"))
                                {
                                    //do nothing, but wait, and retry

                                    await Task.Delay(_amazonCoreService.GetSleep(Retries, ws.Account, ws.Region));
                                    Retries++; //increment the retry count by 1
                                }
                                else
                                {
                                    _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 5197 " + ex.Message + " " + DateTime.Now.ToString());
                                    break; //break out of the loop
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                await _amazonCoreService.AddErrorHandling(e.Message, nameof(AmazonWorkspaceService), nameof(ChangeToAutoStop), LoggingSeverity.Error, e);
            }
        }


        /// <summary>
        /// Changes the type of Workspace by modifying the ComputeTypeName workspace property.
        /// </summary>
        /// <param name="workspaceid">The ID of the Workspace to change the type for.</param>
        /// <param name="type">The new type to set for the Workspace.</param>
        /// <param name="username">The username of the user initiating the type change.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task ChangeWorkSpaceType(int workspaceid, string type, string username = "")
        {
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    var ws = db.DirectoryWorkspaces.Find(workspaceid);
                    var client = await GetWorkSpaceClient(ws.Account, ws.Region);
                    WorkspaceProperties properties = new WorkspaceProperties()
                    {
                        ComputeTypeName = type,
                    };

                    ModifyWorkspacePropertiesRequest request = new ModifyWorkspacePropertiesRequest()
                    {
                        WorkspaceProperties = properties,
                        WorkspaceId = ws.WorkSpId,
                    };

                    await client.ModifyWorkspacePropertiesAsync(request);
                    // The pending-change fields are cleared after a successful change and also in
                    // the catch below, so a failed change is not picked up and tried again
                    // automatically.
                    ws.ChangeTypeTo = null;
                    ws.AutoChangePending = false;
                    db.SaveChanges();
                    // With no username given, the audit entry is recorded as "System".
                    if (string.IsNullOrEmpty(username))
                    {
                        username = "System";
                    }
                    _amazonCoreService.AddAudit("Change Compute Type to " + type, ws.WorkSpId, username);
                }
            }
            catch (Exception)
            {
                // A fresh context is used here because the first one has already been disposed by
                // the time the catch runs. The original exception is then rethrown to the caller.
                using (var db = _contextFactory.CreateDbContext())
                {
                    var ws = db.DirectoryWorkspaces.Find(workspaceid);
                    ws.ChangeTypeTo = null;
                    ws.AutoChangePending = false;
                    db.SaveChanges();
                }
                throw;
            }
        }

        /// <summary>
        /// Changes the protocol of a DirectoryWorkspace between PCOIP and WSP.
        /// </summary>
        /// <param name="id">The ID of the DirectoryWorkspace to change the protocol for.</param>
        /// <param name="username">The username of the user initiating the protocol change.</param>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task ChangeWorkSpaceProtocol(int id, string username = "")
        {
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    var ws = db.DirectoryWorkspaces.Find(id);
                    if (ws is not null)
                    {
                        var client = await GetWorkSpaceClient(ws.Account, ws.Region);
                        List<string> protocolString = new List<string>();

                        // The protocol toggles between WSP and PCOIP. Any stored value other than
                        // "WSP", including null, switches the desktop to WSP.
                        if (ws.Protocol == "WSP")
                        {
                            protocolString.Add("PCOIP");
                        }
                        else
                        {
                            protocolString.Add("WSP");
                        }
                        WorkspaceProperties wsProperties = new WorkspaceProperties()
                        {
                            Protocols = protocolString,
                        };
                        ModifyWorkspacePropertiesRequest request = new ModifyWorkspacePropertiesRequest()
                        {
                            WorkspaceProperties = wsProperties,
                            WorkspaceId = ws.WorkSpId,
                        };
                        await client.ModifyWorkspacePropertiesAsync(request);
                        if (string.IsNullOrEmpty(username))
                        {
                            username = "System";
                        }
                        // The local Protocol field is not updated here; it changes on the next
                        // refresh.
                        _amazonCoreService.AddAudit("Change Protocol ", ws.WorkSpId, ws.Username, username, "Bulk Process", false, 3); //Bulk Process
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only written to the file, so callers never see an exception from this
                // method.
                _amazonCoreService.WriteToFile("Error Changing Porotocol " + id.ToString() + " " + e.Message + " " + DateTime.Now.ToString());
            }
        }


        /// <summary>
        /// Checks the configuration settings for auto-provisioning of DirectoryWorkspaces and, if enabled, automatically provisions WorkSpaces for users in the specified Active Directory groups.
        /// </summary>
        public async Task CheckAutoProvision()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var PortalConfiguration = await db.PortalConfiguration.FirstOrDefaultAsync();
                // A missing configuration row is treated as auto-provisioning being switched off.
                if (PortalConfiguration?.AutoProvision ?? false)
                {
                    var AD = _activeDirectoryResolverFactory.GetActiveDirectoryService();
                    var rules = await db.AutoProvision.ToListAsync();
                    foreach (var rule in rules)
                    {
                        List<string> usernamelist = AD.GetGroupMembers(rule.DirectoryId, rule.GroupName);
                        foreach (var user in usernamelist)
                        {
                            // A user counts as served when any desktop exists for the same
                            // username, directory and account, whatever its bundle. In that case
                            // no second desktop is provisioned.
                            bool workspaceCount = await db.DirectoryWorkspaces.Where(x => x.Username == user && x.DirectoryId == rule.DirectoryId && x.Account == rule.AccountId).AnyAsync();
                            if (!workspaceCount)
                            {
                                // The rule's id goes to AutoProvisionWorkSpace so the new desktop
                                // can be tied to the rule that created it.
                                await AutoProvisionWorkSpace(user, rule.DirectoryId, rule.BundleId, rule.Mode, rule.EncryptRoot, rule.EncryptUser, rule.Id);
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
