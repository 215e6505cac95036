/*
 * Reconciles the stored DirectoryWorkspaces rows with what the AWS WorkSpaces API reports, and
 * refreshes each desktop's connection state. The full update walks each directory in a describe
 * response. It lists that directory's desktops through the SDK paginator, deletes stored rows
 * whose desktops no longer appear, updates the rows that match and inserts the rest, and can push
 * Active Directory user details along the way. The connection-status methods group stored rows by
 * account and region, split them into batches of 25 ids, and write the last connect time and
 * connection state back to the rows. Accounts that are not master accounts get a client built from
 * credentials returned by AssumeRole. Throttling is recognised by "Rate exceeded" in the exception
 * message; the code then waits for the delay that _amazonCoreService.GetSleep gives for the
 * attempt number, account and region, and retries up to MaxRetries times.
 */
using Amazon;
using Amazon.CostExplorer;
using Amazon.CostExplorer.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Utilities;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        /// <summary>
        /// The client is already bound to a region and credentials; its region's SystemName is
        /// stamped on every row this method writes, together with the account string. Each
        /// directory gets its own context. Errors are written to the log file and not thrown, so
        /// one directory failing does not stop the next.
        /// </summary>
        public async Task BatchFullUpdateWorkSpaces(DescribeWorkspaceDirectoriesResponse directories,
                                                    AmazonWorkSpacesClient client, string account)
        {
            // Declared outside the directory loop and never reset, so once one directory runs out
            // of retries, deletions stay blocked for every later directory in the same call.
            bool ratexceeded = false; 
            // SystemName is the short region code, such as "us-east-1". It is stored as Region on
            // rows and passed to GetSleep to choose the backoff.
            var endpoint = client.Config.RegionEndpoint.SystemName;
            _amazonCoreService.WriteToFile($"Update WorkSpaces on account {account} -region {endpoint} - {DateTime.Now.ToString()}");
           
            // Fallback NetBIOS domain taken from the process user. It is replaced per directory
            // below. If the forest lookup finds no row, this fallback is used for that directory.
            var domain = Environment.UserDomainName;
            // The using block is the whole loop body, so each directory opens and disposes its own
            // context.
            foreach (WorkspaceDirectory item in directories.Directories)
                using (var ctx = _contextFactory.CreateDbContext())
                {
                    // The portal-wide configuration supplies Forest, NetBiosName, GlobalAST and
                    // ASTimeout for the rest of this directory's work.
                    var settings = ctx.PortalConfiguration.FirstOrDefault();
                    // The account's ADIntegrated flag decides whether user details are fetched
                    // here and pushed after each save.
                    var adIntegrated = ctx.AWSAccounts.FirstOrDefault(x => x.AccountId == account).ADIntegrated;
                    Dictionary<string, UserPrincipalDto> adUsers = null;
                    // The dictionary is keyed by plain user name. It stays null when the account
                    // is not integrated, and the later lookups test for null before using it.
                    if (adIntegrated) adUsers = _amazonActiveDirectoryService.FetchDirectoryUsers(ctx, item.DirectoryId);
                    try
                    {
                        // In forest mode each directory can have its own NetBIOS name from
                        // DirectoryAccounts. Otherwise one portal-wide NetBiosName is used for
                        // every directory.
                        if (settings.Forest)
                        {
                            var account1 = ctx.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == item.DirectoryId);
                            domain = account1 != null ? account1.NetBios : Environment.UserDomainName;
                        }
                        else
                        {
                            domain = settings.NetBiosName;
                        }
                    }
                    catch
                    {
                        // When resolution fails, domain keeps the value it already held: the
                        // process domain, or the name resolved for an earlier directory in this
                        // call.
                        _amazonCoreService.WriteToFile($"Netbios name not found for Directory {item.DirectoryId} {DateTime.Now.ToString()}");
                    }

                    // Stored rows are loaded before the live listing so that rows missing from the
                    // listing can be found afterwards.
                    var exisitingrecords =
                        ctx.DirectoryWorkspaces.Where(x => x.DirectoryId == item.DirectoryId).ToList();
                    // The report object serves here only as a container for the collected
                    // desktops.
                    var connectionReport = new ConnectionReport
                    {
                        WorkSpaces = new DescribeWorkspacesResponse()
                    };
                    var request = new DescribeWorkspacesRequest
                    {
                        DirectoryId = item.DirectoryId
                    };

                    try
                    {
                        // The counter starts at 1. The loop ends with break on success or on a
                        // non-throttling error. After MaxRetries throttled attempts it ends with
                        // DRetries at MaxRetries + 1, which the check below detects.
                        int DRetries = 1;
                        while (DRetries <= MaxRetries)
                        {
                            try
                            {
                                // A new paginator is built on each attempt. It fetches pages
                                // lazily as the await foreach advances, so throttling can be
                                // thrown partway through the listing.
                                var paginatorDescribeWorkspaces = client.Paginators.DescribeWorkspaces(request);
                                await foreach (var ws in paginatorDescribeWorkspaces.Workspaces)
                                {
                                    connectionReport.WorkSpaces.Workspaces.Add(ws);
                                }
                                break;
                            }
                            catch (Exception e)
                            {
                                // Throttling is detected only by the message text. The wait uses
                                // Task.Delay, so the thread is not blocked here, unlike the
                                // Thread.Sleep calls further down.
                                if (e.Message.Contains("Rate exceeded"))
                                {
                                    await Task.Delay(_amazonCoreService.GetSleep(DRetries, account, endpoint));
                                    DRetries++;
                                }
                                else
                                {
                                    // Any other error ends the attempts at once and does not set
                                    // ratexceeded. Whatever desktops were collected before the
                                    // error are still processed below.
                                    _amazonCoreService.WriteToFile($"AS2334 AWS API Not accepting requests on account  {account} - directory {item.DirectoryId} {e.Message} {DateTime.Now.ToString()}");
                                    break;
                                }
                            }
                        }
                        // Using up every retry counts as throttled. That blocks removals,
                        // because a listing cut short could make live desktops look deleted.
                        if (DRetries > MaxRetries)
                        { ratexceeded = true; }

                        // When the listing is empty, both removal and update are skipped, so all
                        // stored rows of that directory stay as they are.
                        if (connectionReport.WorkSpaces.Workspaces.Any())
                        {
                            var newRecords = connectionReport.WorkSpaces.Workspaces.ToList();
                            foreach (var directoryWorkspace in exisitingrecords)
                            {
                                // A stored row becomes a removal candidate only when its id is
                                // missing from the listing and no throttling has been seen in this
                                // call. Example: stored A, B and C, listed A and C, so only B is a
                                // candidate.
                                var remove = !newRecords.Where(x => x.WorkspaceId == directoryWorkspace.WorkSpId)
                                    .Any() && !ratexceeded;
                                if (remove)
                                {
                                    // CheckIfOkToRemove has the final say on each candidate.
                                    remove = await CheckIfOkToRemove(directoryWorkspace.WorkSpId);
                                }
                                if (remove)
                                {
                                    // The deletion is reported before the row is removed, and each
                                    // removal is saved at once, so a later failure does not undo
                                    // earlier deletions.
                                    _reportService.LogDeletion(directoryWorkspace.WorkSpId, directoryWorkspace.Username);
                                    ctx.DirectoryWorkspaces.Remove(directoryWorkspace);
                                    ctx.SaveChanges();
                                    _amazonCoreService.WriteToFile($"AS2422 WorkSpace in db not found in enumerated list of Workspaces  {directoryWorkspace.WorkSpId} {DateTime.Now.ToString()}");
                                }
                            }
                            // Second pass over the listing: update the matching rows, insert the
                            // desktops that have no row.
                            var aList = connectionReport.WorkSpaces.Workspaces.ToList();
                            foreach (var ws in aList)
                            {
                                try
                                {
                                    // Matching uses both directory and desktop id. If more than
                                    // one row matches, every one of them is updated.
                                    var existingWorkSpace = ctx.DirectoryWorkspaces.Where(y =>
                                        y.DirectoryId == item.DirectoryId && y.WorkSpId == ws.WorkspaceId).ToList();
                                    if (existingWorkSpace.Count() >= 1)
                                    {
                                        foreach (var directoryWorkspace in existingWorkSpace)
                                        {
                                            // The whole assignment block and the save are repeated
                                            // on a throttled retry. Success exits with break.
                                            for (int GRetries = 1; GRetries <= MaxRetries; GRetries++)
                                            {
                                                try
                                                {
                                                    // When the API reports no ComputerName, only
                                                    // Updatetime, Username, State and, if empty,
                                                    // CreateDate change on the row.
                                                    directoryWorkspace.Updatetime = DateTime.Now;
                                                    if (ws.UserName != null)
                                                    {
                                                        directoryWorkspace.Username = ws.UserName;
                                                    }

                                                    directoryWorkspace.State = ws.State;
                                                    if (ws.ComputerName != null)
                                                    {
                                                        directoryWorkspace.ComputerName = ws.ComputerName;
                                                        directoryWorkspace.Username = domain + "\\" + ws.UserName;

                                                        directoryWorkspace.IpAddress = ws.IpAddress;
                                                        directoryWorkspace.WorkSpId = ws.WorkspaceId;
                                                        directoryWorkspace.BundleId = ws.BundleId;
                                                        directoryWorkspace.ErrorMessage = ws.ErrorMessage;
                                                        directoryWorkspace.RunningMode = ws.WorkspaceProperties.RunningMode;
                                                        directoryWorkspace.ComputeTypeName =  ws.WorkspaceProperties.ComputeTypeName;
                                                        directoryWorkspace.State = ws.State;
                                                        directoryWorkspace.Updatetime = DateTime.Now;
                                                        directoryWorkspace.RegCode = item.RegistrationCode;
                                                        directoryWorkspace.Region = endpoint;
                                                        directoryWorkspace.RootVolume =
                                                            ws.WorkspaceProperties.RootVolumeSizeGib;
                                                        directoryWorkspace.UserVolume =
                                                            ws.WorkspaceProperties.UserVolumeSizeGib;
                                                        // Only the first listed streaming protocol is kept.
                                                        directoryWorkspace.Protocol =
                                                            ws.WorkspaceProperties.Protocols.FirstOrDefault();
                                                        directoryWorkspace.Account = account;
                                                        // OriginalType is set only once, so it keeps the
                                                        // compute type first seen even after the desktop is
                                                        // resized.
                                                        if (directoryWorkspace.OriginalType == null)
                                                            directoryWorkspace.OriginalType =  ws.WorkspaceProperties.ComputeTypeName;
                                                        // The API's own auto-stop timeout is stored first.
                                                        // With GlobalAST on, the lines below overwrite it
                                                        // with the portal-wide ASTimeout.
                                                        if (ws.WorkspaceProperties.RunningMode ==  RunningMode.AUTO_STOP)
                                                            directoryWorkspace.AutoStopMinutes =
                                                                ws.WorkspaceProperties
                                                                    .RunningModeAutoStopTimeoutInMinutes;
                                                        if (settings.GlobalAST &&  ws.WorkspaceProperties.RunningMode == "AUTO_STOP" )
                                                            directoryWorkspace.AutoStopMinutes = settings.ASTimeout;
                                                        if (settings.GlobalAST &&  ws.WorkspaceProperties.RunningMode == "AUTO_STOP" )
                                                            directoryWorkspace.AutoStopMinutes = settings.ASTimeout;

                                                        // Only the first related desktop is considered. If
                                                        // it is of type STANDBY, this row is the primary and
                                                        // points to the standby. Otherwise this row is the
                                                        // secondary and points to the other desktop.
                                                        if (ws.RelatedWorkspaces
                                                            .Any())
                                                        {
                                                            if (ws.RelatedWorkspaces
                                                                    .FirstOrDefault().Type ==  "STANDBY")
                                                            {
                                                                directoryWorkspace.SecondaryWorkSpId = ws.RelatedWorkspaces
                                                                    .FirstOrDefault().WorkspaceId;
                                                                directoryWorkspace.SecondaryWorkSpace = false;
                                                            }
                                                            else
                                                            {
                                                                directoryWorkspace.SecondaryWorkSpId = ws.RelatedWorkspaces
                                                                    .FirstOrDefault().WorkspaceId;
                            
                                                                directoryWorkspace.SecondaryWorkSpace = true;
                                                            }
                                                        }
                                                        else if ( ws.State != "PENDING")
                                                        {
                                                            directoryWorkspace.SecondaryWorkSpId = null;
                                                        }
                                                    }

                                                    // Fills CreateDate for existing rows that were
                                                    // stored without it.
                                                    if (directoryWorkspace.CreateDate == null)
                                                        directoryWorkspace.CreateDate = DateTime.Now;
                                                    // The row is saved before the Active Directory push,
                                                    // so an error in that push still leaves the desktop
                                                    // data stored.
                                                    ctx.SaveChanges();
                                                    _amazonCoreService.WriteToFile(
                                                        $"{directoryWorkspace.WorkSpId} | {directoryWorkspace.Updatetime.ToString()} | {directoryWorkspace.State}");
                                                    // Users are pushed only when the account is
                                                    // integrated, the user list was fetched and it holds
                                                    // this user name. The service receives the
                                                    // domain-qualified name.
                                                    if (adIntegrated)
                                                    {
                                                        if (adUsers != null)
                                                        {
                                                            if (adUsers.ContainsKey(ws.UserName))
                                                            {
                                                                var userobj = adUsers[ws.UserName];
                                                                var username = domain + "\\" + ws.UserName;
                                                                _amazonActiveDirectoryService.UpdateWorkspaceUser(
                                                                    ctx, ws.DirectoryId, userobj, username);
                                                            }
                                                        }
                                                    }

                                                    break;
                                                }
                                                catch (Exception e)
                                                {
                                                    // The sleep is keyed by the row's Account and
                                                    // Region. These were just set to this account and
                                                    // endpoint when ComputerName was present. A
                                                    // throttled retry re-runs the whole block.
                                                    if (e.Message.Contains("Rate exceeded"))
                                                    {
                                                        Thread.Sleep(_amazonCoreService.GetSleep(GRetries,
                                                            directoryWorkspace.Account,  directoryWorkspace.Region));
                                                        continue;
                                                    }

                                                    // Non-throttling errors stop work on this row only;
                                                    // the next matching row or desktop continues.
                                                    _amazonCoreService.WriteToFile($"AS 2106 AWS API Not accepting requests on account  {account} - directory {item.DirectoryId} {e.Message} {DateTime.Now.ToString()}");
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Desktop with no stored row: build a new row, save it,
                                        // then push the user when integrated.
                                        for (int NRetries = 1; NRetries <= MaxRetries; NRetries++)
                                        {
                                            try
                                            {
                                                // Protocol, the related-desktop link and the API's
                                                // auto-stop timeout are not set on a new row. A
                                                // later full update fills them through the update
                                                // branch when ComputerName is present.
                                                var newws = new DirectoryWorkspace
                                                {
                                                    WorkSpId = ws.WorkspaceId,
                                                    ComputerName = ws.ComputerName,
                                                    Username =  domain + "\\" + ws.UserName,
                                                    BundleId = ws.BundleId,
                                                    DirectoryId = ws.DirectoryId,
                                                    ErrorMessage = ws.ErrorMessage,
                                                    RunningMode =  ws.WorkspaceProperties.RunningMode,
                                                    ComputeTypeName =  ws.WorkspaceProperties.ComputeTypeName,
                                                    IpAddress = ws.IpAddress,
                                                    State =  ws.State,
                                                    Updatetime = DateTime.Now,
                                                    RegCode = item.RegistrationCode,
                                                    Region = endpoint,
                                                    OriginalType =  ws.WorkspaceProperties.ComputeTypeName,
                                                    Account = account,
                                                    CreateDate = DateTime.Now,
                                                    RootVolume = ws.WorkspaceProperties.RootVolumeSizeGib,
                                                    UserVolume = ws.WorkspaceProperties.UserVolumeSizeGib,
                                                };
                                                if (settings.GlobalAST &&   ws.WorkspaceProperties.RunningMode == "AUTO_STOP" )
                                                    newws.AutoStopMinutes = settings.ASTimeout;
                                                // The creation is reported before the row is added
                                                // and saved.
                                                _reportService.LogCreation(newws.WorkSpId, newws.Username);
                                                ctx.DirectoryWorkspaces.Add(newws);
                                                ctx.SaveChanges();
                                                if (adIntegrated == true)
                                                {
                                                    if (adUsers != null)
                                                    {
                                                        if (adUsers.ContainsKey(ws.UserName))
                                                        {
                                                            var userobj =
                                                                adUsers[
                                                                    ws.UserName];
                                                            var username = domain + "\\" +
                                                                           ws.UserName;
                                                            _amazonActiveDirectoryService.UpdateWorkspaceUser(ctx,
                                                                ws.DirectoryId, userobj, username);
                                                        }
                                                    }
                                                }

                                                _amazonCoreService.WriteToFile(
                                                    $"{newws.WorkSpId} | {newws.Updatetime.ToString()} | {newws.State}");

                                                break;
                                            }
                                            catch (Exception e)
                                            {
                                                if (e.Message.Contains("Rate exceeded"))
                                                {
                                                    // A throttled retry builds the row again from
                                                    // scratch, because the save that threw is the one
                                                    // being retried.
                                                    Thread.Sleep(_amazonCoreService.GetSleep(NRetries,  account, endpoint));
                                                    continue;
                                                }

                                                _amazonCoreService.WriteToFile($"AS2542 AWS API Not accepting requests on account  {account} - directory {item.DirectoryId} {e.Message} {DateTime.Now.ToString()}");
                                                break;
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure for one desktop is logged, and the loop moves on
                                    // to the next desktop.
                                    _amazonCoreService.WriteToFile($"Error in AmazonService 2553 {e.Message}{DateTime.Now.ToString()}");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors outside the per-desktop handling end this directory's work. The
                        // outer loop continues with the next directory.
                        _amazonCoreService.WriteToFile($"AS2560 {e.Message}{DateTime.Now.ToString()}");
                    }
                }
            _amazonCoreService.WriteToFile($"Update WorkSpaces Completed on account  {account } - {DateTime.Now.ToString()}");
        }
        /// <summary>
        /// Refreshes connection state for every desktop the given user can see. The rows come from
        /// WorkSpacesForAdmin and are grouped by account and region.
        /// </summary>
        public async Task BatchUpdateConnectionStatus(string username)
        {
            List<DirectoryWorkspace> workSpacesList; 
            using (var db = _contextFactory.CreateDbContext())
            {
                 // The loading context is disposed right away. Only WorkSpId is read from these
                 // rows later, and each update reloads its row by id in a fresh context.
                 workSpacesList = await  WorkSpacesForAdmin(db, username);
            }
            var awsAccounts = await _amazonCoreService.GetAccounts();
            var regions = await _amazonCoreService.GetAwsRegions();
            // Every account is paired with every region. Each pair is filtered from the loaded
            // list, so pairs with no desktops produce no status calls.
            foreach (var awsAccount in awsAccounts)
            {
                // The MasterAccount flag is passed on and decides between the default client and
                // one built from assumed-role credentials.
                var master = awsAccount.MasterAccount;
 
                foreach (var region in regions)
                {
                    var workSpaces = workSpacesList.Where(x => x.Account == awsAccount.AccountId)
                                           .Where(x => x.Region == region)
                                           .ToList();

                    // One context per account and region pair is shared by all of its batches.
                    using (var ctx = _contextFactory.CreateDbContext())
                    {
                        var settings = ctx.PortalConfiguration.FirstOrDefault();


                        // Ids go in batches of 25, one connection-status call per batch. Each
                        // batch builds its own client in UpdateConnectionStatusForWorkspaces.
                        foreach (var batchList in BatchHelper.Batch(workSpaces, 25))
                            await UpdateConnectionStatusForWorkspaces(master, batchList, awsAccount, region, ctx);
                    }
                }
            }
            
        }
        /// <summary>
        /// Refreshes every stored desktop of one user, one request per desktop. Each uses its stored
        /// account, so a role is assumed for non-master accounts, and the region comes from the stored row.
        /// </summary>
        public async Task BatchUpdateConnectionStatus(string username, string region, string account)
        {
            using (var ctx = _contextFactory.CreateDbContext())
            {
                var settings = ctx.PortalConfiguration.FirstOrDefault();

                // Exact match on the stored Username, which the full update writes as domain plus
                // backslash plus name. The caller's value has to be in that same form to find
                // rows.
                var dirworkspaces = ctx.DirectoryWorkspaces.Where(x => x.Username == username).ToList();
                foreach (var w in dirworkspaces)
                {
                    // When no account record is found, accountInfo is null. Then
                    // accountInfo?.MasterAccount != false evaluates null != false, which is true,
                    // so the default credentials are used.
                    var accountInfo = _amazonCoreService.GetAccountforWs(w.Account);
                    AWSAccount workSpaceaccount = new AWSAccount
                    {
                        AccountId = w.Account,
                        RoleToAssum = accountInfo?.RoleToAssum
                    };

                    await UpdateConnectionStatusForWorkspaces(accountInfo?.MasterAccount != false, new List<DirectoryWorkspace> { w }, workSpaceaccount, w.Region, ctx);
                }
            }
          
        }
        /// <summary>
        /// Builds a client for the region, fetches connection status for the ids in ws and writes
        /// it to rows in ctx. Any error is logged as Critical and not thrown. This method has no
        /// retry loop of its own; retries rely on the SDK settings below.
        /// </summary>
        public async Task UpdateConnectionStatusForWorkspaces(bool master, IEnumerable<DirectoryWorkspace> ws,
                                                               AWSAccount awsAccount, string region, WsmContext ctx)
        {
            AmazonWorkSpacesClient workSpaceclient = null;
            try
            {
                var clientConfig = new AmazonWorkSpacesConfig();
                // With ThrottleRetries on, the SDK itself retries throttled and failed calls up to
                // five times.
                clientConfig.MaxErrorRetry = 5;
                clientConfig.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
                clientConfig.ThrottleRetries = true;
                workSpaceclient = new AmazonWorkSpacesClient(clientConfig);

                // The default client is disposed and replaced by one that has assumed-role
                // credentials. The same config, with the same region and retry settings, is
                // reused.
                if (!master)
                {
                    AWSCredentials credentials = await _amazonCoreService.AssumeRole(awsAccount.AccountId, awsAccount.RoleToAssum);
                    workSpaceclient.Dispose();
                    workSpaceclient = new AmazonWorkSpacesClient(credentials, clientConfig);                    
                }

                var workspaceIDs = ws.Select(x => x.WorkSpId).ToList();

                // A null result means there is nothing to update.
                var connection = GetConnectionStatus(workspaceIDs, workSpaceclient);
                if (connection != null)
                    foreach (var con in connection.WorkspacesConnectionStatus)
                    {
                        // The row is looked up by desktop id alone, without directory or account.
                        var dbRecord = await ctx.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == con.WorkspaceId);
                        if (dbRecord != null)
                        {
                            // The SDK returns DateTime's default, year 1, when no connection is
                            // known. In that case LastConnect keeps its earlier value instead of
                            // being overwritten.
                            if (con.LastKnownUserConnectionTimestamp.Year != 1)
                                dbRecord.LastConnect =
                                    con.LastKnownUserConnectionTimestamp != new DateTime(1, 1, 1, 0, 0, 0)
                                        ? con.LastKnownUserConnectionTimestamp
                                        : null;
                            // Each row is saved as soon as it is updated.
                            dbRecord.ConnectionState = con.ConnectionState;
                            dbRecord.Updatetime = DateTime.Now;
                            await ctx.SaveChangesAsync();
                        }
                    }
            }
            catch (Exception e)
            {
                _loggingService.CreateLog(e.Message, "AmazonWorkspaceService", "BatchUpdateConnectionStatus",
                    LoggingSeverity.Critical, e, LogSource.System);
            }
            finally
            {
                workSpaceclient?.Dispose();
            }
        }
        /// <summary>
        /// Scheduled refresh for a single account. Desktops come from WorkSpacesForSchedule and are
        /// checked region by region, in batches of 25, with a manual retry on throttling around
        /// each batch.
        /// </summary>
        public async Task BatchUpdateConnectionStatusForAccount(string account)
        {

            var wsl = new List<DirectoryWorkspace>();
          
                wsl = WorkSpacesForSchedule(account);
          
            
           
                // The account record gives the id, the MasterAccount flag and the role name used
                // for AssumeRole.
                var awsaccounts = _amazonCoreService.GetAccountforWs(account);
                var regions = await _amazonCoreService.GetAwsRegions();
            bool master = true;

            // Only an explicit false on MasterAccount leads to role assumption; every other value
            // keeps the default credentials.
            if(awsaccounts.MasterAccount == false)
            {
                master = false;
            }
            else
            {
            
                  master = true;
            }
                foreach (var r in regions)
                {
                // Rows are filtered by the account record's id and the current region.
                var workSpaces = wsl.Where(x => x.Account == awsaccounts.AccountId)
                                           .Where(x => x.Region == r)
                                           .ToList();

                    // Each region gets its own context, shared by that region's batches.
                    using (var ctx = _contextFactory.CreateDbContext())
                    {
                        var settings = ctx.PortalConfiguration.FirstOrDefault();


                        foreach (var batchList in BatchHelper.Batch(workSpaces, 25))
                        {
                        // A fresh client, and for non-master accounts a fresh AssumeRole call, is
                        // made for every batch, and the finally block disposes it.
                        AmazonWorkSpacesClient workSpaceclient = null;
                        try
                        {
                            var clientConfig = new AmazonWorkSpacesConfig();
                            clientConfig.MaxErrorRetry = 5;
                            clientConfig.RegionEndpoint = RegionEndpoint.GetBySystemName(r);
                            clientConfig.ThrottleRetries = true;
                            workSpaceclient = new AmazonWorkSpacesClient(clientConfig);

                            if (!master)
                            {
                               AWSCredentials credentials = await _amazonCoreService.AssumeRole(awsaccounts.AccountId, awsaccounts.RoleToAssum);
                                workSpaceclient.Dispose();
                                workSpaceclient = new AmazonWorkSpacesClient(credentials, clientConfig);  
                                
                            }

                            // A manual retry around the status call, on top of the SDK's own
                            // throttle retries set above.
                            for (int Retries = 1; Retries <= MaxRetries; Retries++)
                            {
                                try
                                {

                                    var workspaceIDs = batchList.Select(x => x.WorkSpId).ToList();

                                    var connection = GetConnectionStatus(workspaceIDs, workSpaceclient);
                                    if (connection != null)
                                        foreach (var con in connection.WorkspacesConnectionStatus)
                                        {
                                            var dbRecord =
                                                ctx.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == con.WorkspaceId);
                                            if (dbRecord != null)
                                            {
                                                if (con.LastKnownUserConnectionTimestamp.Year != 1)
                                                    dbRecord.LastConnect =
                                                        con.LastKnownUserConnectionTimestamp != new DateTime(1, 1, 1, 0, 0, 0) ? con.LastKnownUserConnectionTimestamp : null;
           
                                                dbRecord.ConnectionState = con.ConnectionState;
                                                dbRecord.Updatetime = DateTime.Now;
                                                // Each row is saved as soon as it is updated. A
                                                // throttled retry of the batch writes the same rows
                                                // again.
                                                ctx.SaveChanges();
                                            }
                                        }
                                    // After each successful batch, asks the core service for a new
                                    // jitter value.
                                    _amazonCoreService.GetNewJitterValue();
                                    break;
                                }

                                catch (Exception e)
                                {
                                    // On throttling, the thread sleeps for GetSleep's delay for
                                    // this attempt, account and region, then re-runs the whole
                                    // batch.
                                    if (e.Message.Contains("Rate exceeded"))
                                    {
                                        Thread.Sleep(_amazonCoreService.GetSleep(Retries, awsaccounts.AccountId, r));
                                        continue;
                                    }
                                    // A non-throttling error ends the attempts for this batch
                                    // only. Later batches and regions still run.
                                    _amazonCoreService.WriteToFile($"AS7247 AWS API Not accepting requests AmazonServices {e.Message} {DateTime.Now.ToString()}");
                                    break;
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            // Failures in building the client or assuming the role skip this batch
                            // and are logged with account and region.
                            _amazonCoreService.WriteToFile($"Connection status batch failed on account {awsaccounts.AccountId} - region {r} {ex.Message} {DateTime.Now.ToString()}");
                        }
                        finally
                        {
                            workSpaceclient?.Dispose();
                        }

                    }
                    }
                    
                }



        }
    }
}
