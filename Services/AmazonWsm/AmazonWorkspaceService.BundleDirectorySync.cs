/*
 * Keeps the locally stored WorkSpaces bundles and directories in step with what the AWS APIs
 * report for each account and region. It also exposes scheduled entry points that rewrite
 * running-mode settings, refresh workspace and connection data, and count alerting workspaces.
 * Each public method opens its own database context from the injected factory and disposes it when
 * it finishes. The directory refresh walks every stored account and then every region, reconciling
 * directories, then bundles, then connection aliases. The bundle refresh retries throttled calls
 * while its counter stays within the static MaxRetries, and most failures are written to the log
 * file and swallowed rather than rethrown.
 */
using Amazon;
using Amazon.CostExplorer;
using Amazon.DirectoryService;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models.Context;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Services.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Models;
using LoggingSeverity = Models.LoggingSeverity;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;
using WorkspaceState = Amazon.WorkSpaces.WorkspaceState;
using System.Text.Json;
using Microsoft.Extensions.Primitives;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        /// <summary>
        /// Static, so every instance shares one value, and each constructor call overwrites it. The
        /// bundle refresh starts its counter at 1 and loops while the counter is at most this
        /// value: 3 allows three attempts, and 0 or less means no attempt runs and the bundles are
        /// left untouched.
        /// </summary>
        public static int MaxRetries;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IAmazonS3Service _amazonS3Service;
        private readonly IAmazonCostOptimizerService _amazonCostOptimizerService;
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ILoggingService _loggingService;
        private readonly AmazonActiveDirectoryService _amazonActiveDirectoryService;
        private readonly IAmazonCloudWatchService _amazonCloudWatchService;
        private readonly ICommunicationService _communicationService;
        private readonly IConfigurationService _configurationService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ReportService _reportService;
        private readonly IActiveDirectoryResolverFactory _activeDirectoryResolverFactory;

        /// <summary>
        /// Stores the injected collaborators and then reads the retry limit from the core service,
        /// so the shared MaxRetries reflects the most recently constructed instance.
        /// </summary>
        public AmazonWorkspaceService(IAmazonCoreService amazonCoreService, IAmazonS3Service amazonS3Service,
            IAmazonCostOptimizerService amazonCostOptimizerService, IDbContextFactory<WsmContext> contextFactory,
            ILoggingService loggingService, AmazonActiveDirectoryService amazonActiveDirectoryService,
            IAmazonCloudWatchService amazonCloudWatchService, ICommunicationService communicationService,
            IConfigurationService configurationService, IHttpContextAccessor httpContextAccessor, ReportService reportService,
            IActiveDirectoryResolverFactory activeDirectoryResolverFactory)
        {
            _amazonCoreService = amazonCoreService;
            _amazonS3Service = amazonS3Service;
            _amazonCostOptimizerService = amazonCostOptimizerService;
            _contextFactory = contextFactory;
            _loggingService = loggingService;
            _amazonActiveDirectoryService = amazonActiveDirectoryService;
            _amazonCloudWatchService = amazonCloudWatchService;
            _communicationService = communicationService;
            _configurationService = configurationService;
            _httpContextAccessor = httpContextAccessor;
            _reportService = reportService;
            _activeDirectoryResolverFactory = activeDirectoryResolverFactory;
            MaxRetries = _amazonCoreService.GetRetries();
        }

        /// <summary>
        /// Only the id is passed on. The username argument does not reach ChangeToAllwaysOn, and
        /// the same holds for AutoStop below.
        /// </summary>
        public Task AlwaysOn(int id, string username = "") => ChangeToAllwaysOn(id);

        public Task AutoStop(int id, string username = "") => ChangeToAutoStop(id);

        public Task<List<DirectoryWorkspace>> UpdateOrphans(string username) => UpdateOrphanedAsync(username);

        /// <summary>
        /// Both batches share one context and run in order, so auto-stop workspaces are handled
        /// only after the always-on batch completes. An exception in the first batch skips the
        /// second.
        /// </summary>
        public async Task AutoRebootAll()
        {
            using WsmContext db = _contextFactory.CreateDbContext();
            await BatchAutoRebootAllwaysOn(db);
            await BatchAutoRebootAutoStop(db);
        }
        /// <summary>
        /// Reads images, then bundles, for one client's region and one account. It deletes local
        /// bundles that AWS no longer lists and inserts or updates the rest, saving row by row so
        /// that one failing bundle does not undo the others.
        /// </summary>
        public async Task UpdateAwsBundles(AmazonWorkSpacesClient client, string accountid)
        {
            var awsBundles = new List<Bundle>();
            var region = client.Config.RegionEndpoint.SystemName;

            _amazonCoreService.WriteToFile("Updating Bundles " + DateTime.Now.ToString());

            try
            {
                _amazonCoreService.WriteToFile("Updating Images " + DateTime.Now.ToString());
                // A failure here is logged and does not prevent the bundle refresh below.
                GetImagesFromAccount(client,accountid,region);
            }
            catch
            {
                _amazonCoreService.WriteToFile("Error Updating Images " + DateTime.Now.ToString());
            }
            try
            {


                using var db = _contextFactory.CreateDbContext();

                // Snapshot of the local rows for this region and account, taken before AWS is
                // queried. It drives the deletion pass further down.
                var currentBundles = db.Bundles.Where(x => x.Region == client.Config.RegionEndpoint.SystemName && x.AccountId == accountid).ToList();
               // If no configuration row exists, reading AwsBundles below throws inside the retry
               // block. That message does not contain "Rate exceeded", so it is logged and the
               // method returns.
               var settings = db.PortalConfiguration.FirstOrDefault();
                var bundleDescribeRequest = new DescribeWorkspaceBundlesRequest();
                var response = new DescribeWorkspaceBundlesResponse();
                var bundlelist = new List<WorkspaceBundle>();
                var Retries = 1;
                while (Retries <= MaxRetries)
                {

                    try
                    {
                        // The paginator follows the continuation tokens, so the list ends up
                        // holding the account's bundles from every page.
                        await foreach (var bundle in client.Paginators.DescribeWorkspaceBundles(bundleDescribeRequest).Bundles)
                        {
                            bundlelist.Add(bundle);
                        }
                        // When enabled, the default bundles looked up for the configured account
                        // in the same region are merged in. They are then stored under the
                        // accountid passed to this method.
                        if (settings.AwsBundles)
                        {
                            var workspaceBundles = await GetDefaultBundles(settings.AccountId, client.Config.RegionEndpoint.SystemName);
                            bundlelist.AddRange(workspaceBundles);
                        }

                        // Deletion pass: a local bundle missing from the combined AWS list is
                        // removed. Errors for an individual bundle are ignored so the pass
                        // continues.
                        foreach (var b in currentBundles)
                        {
                            try
                            {
                                // Example: the local rows are A and B and AWS returns A and C. B
                                // is removed here, C is inserted below, and A is updated below.
                                if (!bundlelist.Where(x => x.BundleId == b.BundleId).Any())
                                {
                                    var bundle = db.Bundles.Where(x => x.BundleId == b.BundleId && x.Region == region && x.AccountId == accountid).FirstOrDefault();
                                    db.Bundles.Remove(bundle);
                                    db.SaveChanges();
                                }
                            }
                            catch { }
                        }

                        // Upsert pass keyed by BundleId, region and account.
                        foreach (var b in bundlelist)
                        {
                            try
                            {
                                // The existence check and the update lookup below are both scoped
                                // by BundleId, region and account.
                                if (!db.Bundles.Where(x => x.BundleId == b.BundleId && x.Region == region && x.AccountId == accountid).Any())
                                {
                                    var dbbundle = new Bundle
                                    {
                                        BundleId = b.BundleId,
                                        ComputeType = b.ComputeType.Name,
                                        Description = b.Description,
                                        Name = b.Name,
                                        Owner = b.Owner,
                                        UpdateTime = DateTime.Now,
                                        Region = client.Config.RegionEndpoint.SystemName,
                                        ImageId = b.ImageId,
                                        LastUpdated = b.LastUpdatedTime,
                                        RootStorage = b.RootStorage.Capacity,
                                        UserStorage = b.UserStorage.Capacity,
                                        AccountId = accountid
                                    };
                                    // An empty description falls back to the name. For example,
                                    // Description "" with Name "Standard" is stored as "Standard".
                                    if (string.IsNullOrEmpty(b.Description))
                                    {
                                        dbbundle.Description = b.Name;
                                    }
                                    db.Bundles.Add(dbbundle);
                                    db.SaveChanges();
                                }
                                else
                                {
                                    // Only description, image, and the two timestamps are
                                    // refreshed. Compute type, storage sizes, name and owner keep
                                    // the values written at insert time.
                                    var dbbundleres = db.Bundles.Where(x => x.BundleId == b.BundleId && x.Region == region && x.AccountId == accountid).FirstOrDefault();
                                    if (string.IsNullOrEmpty(b.Description))
                                    {
                                        dbbundleres.Description = b.Name;
                                    }
                                    else
                                    {
                                        dbbundleres.Description = b.Description;

                                    }
                                    dbbundleres.ImageId = b.ImageId;
                                    dbbundleres.UpdateTime = DateTime.Now;
                                    dbbundleres.LastUpdated = b.LastUpdatedTime;
                                    db.SaveChanges();
                                }

                            }
                            catch (Exception ex)
                            {
                                _amazonCoreService.WriteToFile("AS7237 Error Updating Bundles " + ex.Message + " " + DateTime.Now.ToString());
                            }
                        }
                        // A completed pass leaves the retry loop. Per-bundle errors are caught
                        // inside the loop, so they never trigger a retry.
                        return;

                    }
                    catch (Exception ex)
                    {
                        // Only throttling errors are retried, identified by the "Rate exceeded"
                        // text. The delay comes from GetSleep for the current attempt number,
                        // account and region. After MaxRetries throttled attempts the loop ends
                        // without a log entry, and any other error is logged once and ends the
                        // refresh.
                        if (ex.Message.Contains("Rate exceeded"))
                        {
                            await Task.Delay(_amazonCoreService.GetSleep(Retries, accountid, region));
                            Retries++;
                            continue;
                        }
                        else
                        {
                            _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 5109 " + ex.Message + " " + DateTime.Now.ToString());
                            return;
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("Error Updating Bundles " + ex.Message + " " + DateTime.Now.ToString());
                

            }
            
        }

        /// <summary>
        /// Runs only when the CostOptimizer setting is on. Charge data is fetched once for the
        /// whole context, then each directory's cost optimizer file is imported through an S3
        /// client for that directory's account and region. A missing configuration row throws and
        /// is reported as Critical by the outer catch.
        /// </summary>
        public async Task UpdateChargeDataAsync()
        {
            try
            {
                using var db = _contextFactory.CreateDbContext();
                var settings = db.PortalConfiguration.FirstOrDefault();
                if(settings.CostOptimizer)
                {
                    var directories = db.Directories.ToList();
                    await _amazonCostOptimizerService.GetChargeData(db);
                    if (directories.Any())
                    {
                        foreach (var d in directories)
                        {
                            try
                            {
                                AmazonS3Client s3client = await _amazonS3Service.GetS3Client(d.AccountId, d.DirectoryRegion);
                                await _amazonCostOptimizerService.ImportCostOptimiserDataFromS3(s3client, d.DirectoryId, d.DirectoryRegion, d.AccountId, db);
                            }
                            catch (Exception ex)
                            {
                                _amazonCoreService.WriteToFile("Error Reading Cost Optimizer File for " + d.DirectoryAlias + " " + ex.Message + " " + DateTime.Now.ToString());
                                // A failing directory is logged and skipped, so the remaining
                                // directories are still imported.
                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "UpdateChargeDataAsync", LoggingSeverity.Critical, ex, "System"); }
        }

        /// <summary>
        /// For every stored account and every region, this reconciles directories, refreshes
        /// bundles, and then sets each directory's connection alias. The username parameter is not
        /// used.
        /// </summary>
        public async Task UpdateDirectories(string username)
        {
            try
            {
                using var db = _contextFactory.CreateDbContext();
                var accounts = db.AWSAccounts.ToList();
                foreach (var account in accounts)
                {
                    try
                    {
                        // The region list is fetched again for each account. A failure here skips
                        // that whole account and logs only the account id.
                        var regions = await _amazonCoreService.GetAwsRegions();
                        foreach (var r in regions)
                        {
                            
                            try
                            {
                                // Each call is waited on synchronously, so all AWS work for a
                                // region runs strictly one call after another on the current
                                // thread.
                                var client = GetWorkSpaceClient(account.AccountId, r).GetAwaiter().GetResult();
                                var awsAwsdirectories = GetAwsDirectories(client, account.AccountId, r).GetAwaiter().GetResult();
                                // A null or empty directory response skips reconciliation, so
                                // stored directories for that region are left as they are rather
                                // than deleted.
                                if (awsAwsdirectories != null && awsAwsdirectories.Directories.Count >= 1)
                                {
                                    UpdateDirectories(awsAwsdirectories, r,account.AccountId);
                                }
                                UpdateAwsBundles(client, account.AccountId).GetAwaiter().GetResult();
                                // This query runs after the reconciliation has saved through its
                                // own context, so newly added directories are included in the
                                // alias pass.
                                var dirs = db.Directories.Where(x => x.AccountId == account.AccountId).Where(x => x.DirectoryRegion == r).ToList();
                                foreach (var d in dirs)
                                {
                                    try
                                    {
                                        var c = _amazonCoreService.GetConnectionAliasAsync(client, d.DirectoryAlias).GetAwaiter().GetResult();
                                        if (c.ConnectionAliases.Count > 0)
                                        {
                                            foreach (var a in c.ConnectionAliases)
                                            {
                                                foreach (var y in a.Associations)
                                                {
                                                    // The first association that points at this
                                                    // directory and is not NOT_ASSOCIATED sets the
                                                    // alias. The break leaves only the association loop,
                                                    // so a later matching alias in the list overwrites
                                                    // the value.
                                                    if (y.ResourceId == d.DirectoryId && y.AssociationStatus != "NOT_ASSOCIATED")
                                                    {
                                                        d.ConnectionAlias = a.ConnectionString;
                                                        db.SaveChanges();
                                                        break;
                                                    }

                                                }
                                            }

                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _amazonCoreService.WriteToFile("AS8105 Error Updating ConnectionAlias in Directory - "+d.DirectoryId + " - " + r + " - " + ex.Message + " - " + DateTime.Now.ToString());
                                    }
                                    
                                }


                            }
                            catch (Exception ex)
                            {
                                _amazonCoreService.WriteToFile("AS76252 Error Updating Directories in account - " + account.AccountId + " - "+r+" - "+ ex.Message + " - " + DateTime.Now.ToString());
                            }

                        }

                    }
                    catch
                    {

                        _amazonCoreService.WriteToFile("AS6792 Error Updating Directories in account - " + account.AccountId + " - "+DateTime.Now.ToString());
                        
                    }


                }
            }
            catch (Exception ex)
            {

                _amazonCoreService.WriteToFile("AS6799 Error Updating Directories - " + ex.Message + " - " + DateTime.Now.ToString());
            }
            
        }

        /// <summary>
        /// Deletes local directories that AWS no longer reports, in one save. It then inserts or
        /// updates a row for each reported directory, with each directory's errors caught and
        /// logged separately.
        /// </summary>
        public void UpdateDirectories(DescribeWorkspaceDirectoriesResponse awsDirectories,string region,string account)
        {

            using var db = _contextFactory.CreateDbContext();
            var dbDirs = db.Directories.Where(x => x.AccountId == account && x.DirectoryRegion ==region).ToList();
            foreach (var dbDir in dbDirs)
            {
                try
                {
                    if (!awsDirectories.Directories.Where(x => x.DirectoryId == dbDir.DirectoryId).Any())
                    {
                        db.Directories.Remove(dbDir);

                    }
                }
                catch(Exception ex)
                {
                    _amazonCoreService.WriteToFile("AS7701 Error Removing Directory Entry  " + ex.Message + " " + DateTime.Now.ToString());
                }
            }
            db.SaveChanges();
            var awsdirlist = db.Directories.Where(x=>x.AccountId==account).Where(x => x.DirectoryRegion == region).ToList();
            foreach (var item in awsDirectories.Directories)
            {
                try
                {

                    // A new row takes its AccountId from the parsed IAM role ARN rather than from
                    // the account parameter. If parsing fails, that directory is skipped by the
                    // catch below.
                    var arn = Arn.Parse(item.IamRoleId);
                    var subnets = item.SubnetIds.ToArray();
                    var dirs = db.Directories.Where(x => x.AccountId == account).Where(x => x.DirectoryRegion == region).Where(x => x.DirectoryId == item.DirectoryId).ToList();
                    // Duplicates for the same directory, region and account are all deleted and
                    // replaced by one fresh row. For example, two rows for one DirectoryId are
                    // removed and a single new row is inserted.
                    if(dirs.Count() > 1)
                    {
                        db.Directories.RemoveRange(dirs);
                        dirs = new List<Models.Directory>();
                        db.SaveChanges();

                    }
                    if (!dirs.Any())
                    {
                        // The new row copies alias, name, registration code, type and default OU
                        // from AWS. These fields are written only at insert time.
                        var nd = new Models.Directory
                        {
                            DirectoryId = item.DirectoryId,
                            DirectoryAlias = item.Alias,
                            DirectoryName = item.DirectoryName,
                            DirectoryCode = item.RegistrationCode,
                            UpdateTime = DateTime.Now,
                            DirectoryType = item.DirectoryType.Value,
                            DirectoryRegion = region,
                            AccountId = arn.AccountId,
                            Remove = false,
                            DirectoryOU = item.WorkspaceCreationProperties.DefaultOu
                        };
                        // Only the first two subnets are stored. With fewer than two, the indexer
                        // throws, the entry is logged, and no row is added.
                        nd.Subnet1 = subnets[0];
                        nd.Subnet2 = subnets[1];

                        db.Directories.Add(nd);
                        db.SaveChanges();
                    }
                    else
                    {
                        // Existing rows only get subnets, OU and the update time refreshed. Alias,
                        // name and registration code stay as first stored.
                        var directory = dirs.FirstOrDefault();
                        directory.Subnet1 = subnets[0];
                        directory.Subnet2 = subnets[1];
                        directory.DirectoryOU  = item.WorkspaceCreationProperties.DefaultOu;
                        directory.UpdateTime = DateTime.Now;
                        db.SaveChanges();
                    }

                }
                catch (Exception ex)
                {
                    _amazonCoreService.WriteToFile("AS7713 Error Updating Directory Entry  " + ex.Message + " " + DateTime.Now.ToString());

                }
            }
        }

        /// <summary>
        /// Spaces are stripped from the alias before it is sent, so "my corp" becomes "mycorp". The
        /// method returns "OK" on success or the exception message on any failure, and never
        /// throws.
        /// </summary>
        public async Task<string> UpdateDirectoryAlias(string directoryId, string alias,string region, string account)
        {
            try
            {

                var client = await GetDirectoryServiceClient(account, region);

                var caRequest = new Amazon.DirectoryService.Model.CreateAliasRequest
                {
                    DirectoryId = directoryId,
                    Alias = alias.Replace(" ", ""),
                };

                await client.CreateAliasAsync(caRequest);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "OK";
        }

        public async Task UpdateGlobalAutoStop()
        {
            using var db = _contextFactory.CreateDbContext();
            var config = await db.PortalConfiguration.FirstOrDefaultAsync();
            // A missing configuration row counts as GlobalAST off.
            if (config?.GlobalAST ?? false)
            {
                // All ids are loaded before any change is made, so the query finishes before
                // ChangeToAutoStop starts its own work.
                var workSpaceIds = await db.DirectoryWorkspaces
                    .Where(x => x.RunningMode == "AUTO_STOP")
                    .Select(x => x.DirectoryWorkspaceId)
                    .ToListAsync();
                foreach (var workSpaceId in workSpaceIds)
                {
                    try
                    {
                        await ChangeToAutoStop(workSpaceId);
                    }
                    catch (Exception ex)
                    {
                        // A failing workspace is logged as Critical and the loop moves on to the
                        // next id.
                        _loggingService.CreateLog($"Error changing to AutoStop for workspace ({workSpaceId}): {ex.Message}", nameof(AmazonWorkspaceService), nameof(UpdateGlobalAutoStop), LoggingSeverity.Critical, ex);
                    }
                }
            }


        }

        /// <summary>
        /// Applies the auto-stop timeout change to every AUTO_STOP workspace when GlobalAST is on,
        /// reusing this method's context. Unlike UpdateGlobalAutoStop, an exception here stops the
        /// remaining workspaces and propagates to the caller.
        /// </summary>
        public async Task UpdateGlobalAutoStopTime()
        {
            _amazonCoreService.WriteToFile("Update Global AutoStop Timeout  " + DateTime.Now.ToString());
            using var db = _contextFactory.CreateDbContext();
            // Like UpdateGlobalAutoStop, a missing configuration row is treated as off.
            if (db.PortalConfiguration.FirstOrDefault()?.GlobalAST == true)
            {
                var workSpaceIds = db.DirectoryWorkspaces.Where(x => x.RunningMode == "AUTO_STOP").Select(x => x.DirectoryWorkspaceId).ToList();
                foreach (int workSpaceId in workSpaceIds)
                {
                    await ChangeAutoStopTime(workSpaceId, db);
                }
            }
        }

        /// <summary>
        /// Workspace data is refreshed before connection status, and the method returns true
        /// whenever neither batch throws.
        /// </summary>
        public async Task<bool> UpdateWorkSpaces(string username)
        {
            
            await BatchUpdateWorkSpaces(username);
            await BatchUpdateConnectionStatus(username);

            return true;
        }

        /// <summary>
        /// For each region, builds a WorkSpaces client for the account. It then reconciles
        /// directories and runs the full workspace update, and finally refreshes connection status
        /// for the account once every region is done.
        /// </summary>
        public async Task UpdateWorkSpacesSchedule(string account)
        {
            var regions = await _amazonCoreService.GetAwsRegions();

            var awsaccounts = _amazonCoreService.GetAccountforWs(account);
            foreach (var r in regions)
            {
                // SDK retries are capped at 5 and throttle retries are turned off for this client.
                var clientConfig = new AmazonWorkSpacesConfig
                {
                    MaxErrorRetry = 5,
                    RegionEndpoint = RegionEndpoint.GetBySystemName(r),
                    ThrottleRetries = false
                };


                var client = new AmazonWorkSpacesClient(clientConfig);
                // For a non-master account the client is rebuilt with credentials from the assumed
                // role, and the default-credential client is disposed first.
                if (!awsaccounts.MasterAccount)
                {
                    var sess = await _amazonCoreService.AssumeRole(account, awsaccounts.RoleToAssum);

                    client.Dispose();
                    client = new AmazonWorkSpacesClient(sess, clientConfig);
                }

                DescribeWorkspaceDirectoriesResponse awsDirectories = await GetAwsDirectories(client, account, r);
                if (awsDirectories.Directories.Any())
                {
                    UpdateDirectories(awsDirectories, r,account);
                    await BatchFullUpdateWorkSpaces(awsDirectories, client,account);
                }

                 // The bundle refresh is started without awaiting it, and its continuation
                 // disposes the client once it ends. The loop therefore moves on to the next
                 // region, and the connection status update can begin before the bundle refreshes
                 // finish.
                 _ = UpdateAwsBundles(client, account).ContinueWith(t => client.Dispose());
            }

            await BatchUpdateConnectionStatusForAccount(account);
        }

        /// <summary>
        /// Counts workspaces that have an alert time and an AlertCount of at least 10 or at most
        /// -10. For example, 12 and -10 are counted, 9 is not, and a row with no alert time is
        /// never counted.
        /// </summary>
        public int WorkspaceAlertRecommendationCount()
        {
            using var db = _contextFactory.CreateDbContext();
            return db.DirectoryWorkspaces?
                .Where(x => x.AutoChangeAlertTime != null && (x.AlertCount >= 10 || x.AlertCount <= -10))
                .Count() ?? 0;
        }

        /// <summary>
        /// The overload is awaited before the context is disposed, so the query completes while the
        /// context is still open.
        /// </summary>
        public async Task<List<DirectoryWorkspace>> WorkSpacesForAdmin(string adminName)
        {
            using var db = _contextFactory.CreateDbContext();
            return await WorkSpacesForAdmin(db, adminName);
        }
    }
}
