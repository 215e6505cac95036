/*
 * Entry points for scheduled background jobs. Most methods forward straight to the WorkSpaces,
 * AppStream, EC2 or WorkSpaces Web services, while three do their own work against a fresh
 * WsmContext from the factory. AutoProvision creates WorkSpaces for directory group members who
 * lack one, and UpdateLicenseUsage reports the workspace count and prunes old Stats rows.
 * UpdateWorkSpaces times an account refresh and passes the elapsed minutes to UpdateFrequency,
 * which raises the stored ServiceUpdateFrequency when runs get longer. Each of these opens and
 * disposes its own context, so the jobs share no tracked state.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.ActiveDirectory;
using Services.AmazonWsm;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Services
{
    public class SchedulerService : ISchedulerService
    {
        /// <summary>
        /// The injected services are kept for the object's lifetime; the database is reached only
        /// through _contextFactory, which hands out a new context per job.
        /// </summary>
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IAmazonWorkspaceService _amazonWorkspaceService;
        private readonly IAmazonAppStreamService _amazonAppStreamService;
        private readonly IActiveDirectoryResolverFactory _activeDirectoryResolverFactory;
        private readonly IAmazonEc2Service _amazonEc2Service;
        private readonly IWorkspacesWebService _workspacesWebService;
        private readonly ILoggingService _loggingService;

        public SchedulerService(IAmazonCoreService amazonCoreService,
      IDbContextFactory<WsmContext> contextFactory,
      IAmazonWorkspaceService amazonWorkspaceService,
      IAmazonAppStreamService amazonAppStreamService,
      IActiveDirectoryResolverFactory activeDirectoryResolverFactory,
      IAmazonEc2Service amazonEc2Service,
      IWorkspacesWebService workspacesWebService,
      ILoggingService loggingService)
        {

            _amazonCoreService = amazonCoreService;
            _contextFactory = contextFactory;
            _amazonWorkspaceService = amazonWorkspaceService;
            _amazonAppStreamService = amazonAppStreamService;
            _activeDirectoryResolverFactory = activeDirectoryResolverFactory;
            _amazonEc2Service = amazonEc2Service;
            _workspacesWebService = workspacesWebService;
            _loggingService = loggingService;
        }
        public async Task AutoDeleteWorkSpaces()
        {
            await _amazonWorkspaceService.AutoDeleteWorkSpaces();

        }

        /// <summary>
        /// Provisions a WorkSpace for every member of each configured directory group who has none
        /// yet in the rule's directory and account; nothing happens unless the first
        /// PortalConfiguration row has AutoProvision set.
        /// </summary>
        public async Task AutoProvision()
        {
            var adService = _activeDirectoryResolverFactory.GetActiveDirectoryService();

            using (var db = _contextFactory.CreateDbContext())
            {
                var pc = db.PortalConfiguration.FirstOrDefault();
                if (pc.AutoProvision)
                {
                    // ToList reads all rules before the loop starts issuing further queries on the
                    // same context.
                    var pt = db.AutoProvision.ToList();
                    foreach (var item in pt)
                    {
                        var users = adService.GetGroupMembers(item.DirectoryId, item.GroupName);

                        foreach (var user in users)
                        {
                            // A user counts as already provisioned when any DirectoryWorkspaces
                            // row has the same username, directory id and account.
                            var wsExists = db.DirectoryWorkspaces.Where(x => x.Username == user && x.DirectoryId == item.DirectoryId && x.Account == item.AccountId).Any();
                            if (!wsExists)
                            {
                                // The rule's Id and the open context are passed along, so
                                // provisioning works in the same context as this loop.
                                await _amazonWorkspaceService.AutoProvisionWorkSpace(user, item.DirectoryId, item.BundleId, item.Mode, item.EncryptRoot, item.EncryptUser, item.Id, db);

                            }

                        }
                    }
                }


            }
        }

        public async Task CheckPasswords(string accountId)
        {
            await _amazonWorkspaceService.CheckPasswords(accountId);
        }

        public async Task CheckTasks()
        {
            await _amazonWorkspaceService.CheckTasks();
        }

        public async Task CheckUnHealthy()
        {

            await _amazonWorkspaceService.CheckUnHealthy();
        }

        public async Task CreateASFiles()
        {
            await _amazonAppStreamService.CreateAppStreamFiles();
        }

        public async Task CreateMMR()
        {
            await _amazonWorkspaceService.CreateMMR();
        }

        public async Task GetAllHours()
        {
            await _amazonWorkspaceService.GetAllHours();
        }

        public async Task RebootAllWorkSpaces()
        {
            await _amazonWorkspaceService.AutoRebootAll();
        }

        public async Task SendActivityLog()
        {
            await _amazonWorkspaceService.SendActivityLog();
        }

        public async Task SyncGroups()
        {
            await _amazonAppStreamService.SyncAppGroups();
        }

        /// <summary>
        /// Despite the AS prefix, this updates the global auto-stop time through the WorkSpaces
        /// service, not AppStream.
        /// </summary>
        public async Task UpdateASTimeout()
        {
            await _amazonWorkspaceService.UpdateGlobalAutoStopTime();
        }

        public async Task UpdateChargeDataAsync()
        {
            await _amazonWorkspaceService.UpdateChargeDataAsync();
        }

        public async Task UpdateFleets(string accountId)
        {
            await _amazonAppStreamService.UpdateFleetsForAccount(accountId);
        }

        public async Task UpdateFleetUsageData(string accountId)
        {
            await _amazonAppStreamService.RecordFleetUsage(accountId);
        }

        /// <summary>
        /// Reports current usage to the licensing endpoint, then prunes Stats rows older than the
        /// configured retention.
        /// </summary>
        public async Task UpdateLicenseUsage()
        {
            using (var db = _contextFactory.CreateDbContext())
            {

                var conf = await db.PortalConfiguration.FirstOrDefaultAsync();
                // The reported user count is the total of DirectoryWorkspaces rows across all
                // directories and accounts.
                var rcount = await db.DirectoryWorkspaces.CountAsync();
                string url = "https://license.example/api/license/";

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(url);
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    // Usage is sent as query parameters on a GET: the configuration Id, the
                    // workspace count and the configured version string.
                    var response = await client.GetAsync("SetUsage2?id=" + conf.Id.ToString() + "&usercount=" + rcount.ToString() + "&version=" + conf.Version);
                }

                // When RetentionDays is null no Stats rows are removed.
                if (conf.RetentionDays.HasValue)
                {
                    // The cutoff uses local time, matching StatService.UpdateStats, which stamps
                    // Updatetime with DateTime.Now. With RetentionDays 30, a row stamped exactly
                    // 30 days ago is deleted, because the test is <=.
                    var deleteDate = DateTime.Now.AddDays(-conf.RetentionDays.Value);

                    // All matching rows are loaded and then removed in one SaveChangesAsync.
                    var deleteList = await db.Stats.Where(x => x.Updatetime <= deleteDate).ToListAsync();

                    db.Stats.RemoveRange(deleteList);
                    await db.SaveChangesAsync();


                }
            }
        }

        /// <summary>
        /// Orphans are updated under the "System" actor before directory subnets are refreshed from
        /// EC2.
        /// </summary>
        public async Task UpdateOrphans()
        {
            await _amazonWorkspaceService.UpdateOrphans("System");
            await _amazonEc2Service.UpdateDirectorySubnets();
        }

        public async Task UpdateSessionData(string accountId)
        {
            await _amazonAppStreamService.ReadSessionFile(accountId);
        }

        public async Task UpdateTags()
        {
            await _amazonWorkspaceService.UpdateAllWorkSpaceTags();
        }

        public async Task UpdateWorkSpaces(string accountId)
        {
            var sdt = DateTime.Now;
            await _amazonWorkspaceService.UpdateWorkSpacesSchedule(accountId);
            await _amazonEc2Service.UpdateDirectorySubnets();
            var sdt2 = DateTime.Now;
            // Convert.ToInt32 rounds to the nearest minute, ties to even: 90 seconds is 1.5 and
            // becomes 2, 150 seconds is 2.5 and also becomes 2, and anything under 30 seconds
            // becomes 0.
            int minutes = (int)Convert.ToInt32(sdt2.Subtract(sdt).TotalMinutes);
            _amazonCoreService.WriteToFile("Update WorkSpace for account " + accountId + " Finished in " + minutes.ToString() + " mins");
            _loggingService.CreateLog("Update WorkSpace for account " + accountId + " Finished in " + minutes.ToString() + " mins", "SchedulerService", "UpdateWorkSpaces", Models.LoggingSeverity.Info,null,Models.LogSource.WorkSpaces);
            await UpdateFrequency(minutes);

        }

        /// <summary>
        /// Keeps PortalConfiguration.ServiceUpdateFrequency above the last measured run time; runs
        /// longer than 60 minutes leave it untouched. Example: a stored value of 10 and a 12-minute
        /// run give 13, while a 9-minute run leaves 10.
        /// </summary>
        private async Task UpdateFrequency(int duration)
        {
            if (duration <= 60)
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    try
                    {

                        var conf = await db.PortalConfiguration.FirstOrDefaultAsync();
                        // A missing value is set to the duration plus one minute of headroom and saved
                        // straight away.
                        if (conf.ServiceUpdateFrequency == null)
                        {
                            conf.ServiceUpdateFrequency = duration + 1;
                            db.SaveChanges();

                        }
                        // After the null branch the stored value is duration + 1, so this test
                        // fails and there is no second save; the value is only ever raised here,
                        // never lowered.
                        if (duration > conf.ServiceUpdateFrequency)
                        {
                            conf.ServiceUpdateFrequency = duration + 1;
                            db.SaveChanges();

                        }
                    }
                    catch (Exception ex)
                    {

                        // Errors reading or saving the configuration are recorded through the core
                        // service rather than rethrown, so UpdateWorkSpaces still completes.
                        await _amazonCoreService.AddErrorHandling(ex.Message, "SchedulerService", "UpdateFrequency", LoggingSeverity.Error, ex, "System");
                    }



                }
            }
        }

        public async Task ConsumeWorkspaceWebUserLogs()
        {
            await _workspacesWebService.ConsumeBucketData();
        }


    }
}
