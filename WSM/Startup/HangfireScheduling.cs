/*
 * Reads the first portal configuration and custom settings rows at startup and turns their flags
 * into Hangfire recurring jobs. When a feature is on, its job is added or updated; when it is off,
 * the job is removed by the same id. AddRecurringTasks is the only entry point: it creates one
 * context and passes it, with the configuration and settings, to each private helper in a fixed
 * order. The feature helpers run first. Then the scheduler flag either registers the per-account
 * WorkSpaces and AppStream jobs or removes them through DisableScheduler. Every job uses the
 * server's local time zone, so each cron time is a local clock time, e.g. "30 5 * * *" fires at
 * 05:30 local.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Services;
using Models;
using Models.Context;

namespace WSM.Startup
{
    public static class HangfireScheduling
    {
        /// <summary>
        /// Scheduled tasks
        /// </summary>
        public static async Task AddRecurringTasks(IDbContextFactory<WsmContext> contextFactory, ISchedulerService schedulerService, IActiveDirectoryService activeDirectoryService)
        {   //Tasks are added/updated each time the app starts
            //See https://docs.hangfire.io/en/latest/background-processing/dashboard.html#dashboard-timezone
            //for setting timezone on dashboard timing
            //See https://docs.hangfire.io/en/latest/background-methods/calling-methods-periodically.html#cron-expressions
            //for cron schedule expressions

            using WsmContext db = contextFactory.CreateDbContext();

            // Only the first row of each table is used. The configuration object is read by every
            // helper, and some helpers change its fields in memory for the helpers that run after
            // them.
            PortalConfiguration configuration = await db.PortalConfiguration.FirstOrDefaultAsync();

            CustomSettings customSettings = await db.CustomSettings.FirstOrDefaultAsync();

            // A missing settings row is created with defaults and saved at once, so later starts
            // find it and the MMR and WorkspaceWeb checks below always have an object to read.
            if (customSettings == null)
            {
                customSettings = new CustomSettings
                {
                    PasswordExpiryDays = 7,
                    PasswordExpirySimulate = false,
                    AutoDeleteSimulate = false,
                    GetAlterateEmailFromAD = false,
                    CustomKMSKey = false
                };
                db.CustomSettings.Add(customSettings);
                await db.SaveChangesAsync();
            }

            string interval = "0 * * * *";
            if (configuration.ServiceUpdateFrequency < 60)
            {
                interval = "*/" + configuration.ServiceUpdateFrequency + " * * * *";
            }

            #region System
            //refresh license usage daily
            RecurringJob.AddOrUpdate("system-tasks", () => schedulerService.UpdateLicenseUsage(), "30 5 * * *", new RecurringJobOptions
            {
                TimeZone = TimeZoneInfo.Local
            });
            #endregion

            #region Apps
            AppTasks(schedulerService, configuration);
            #endregion

            #region Update Description
            UpdateComputerDescriptionTasks(activeDirectoryService, configuration);
            #endregion

            #region Auto Stop
            AutoStopTasks(schedulerService, configuration);
            #endregion

            #region AutoProvision
            AutoProvisionTasks(schedulerService, configuration);

            #endregion

            #region MMR
            MMRTasks(schedulerService, configuration, customSettings);

            #endregion

            #region Unhealthy Reboot
            UnhealthyRebootTasks(schedulerService, configuration);
            #endregion

            #region Reporting
            ActiveReportingTasks(schedulerService, configuration);
            #endregion

            #region Cost Optmizer
            CostOptimizerTasks(schedulerService, configuration);
            #endregion

            #region Auto Delete
            // Awaited before the next step because it may save through the shared context, and a
            // context must not run two operations at once.
            await AutoDeleteTasks(schedulerService, configuration, db);
            #endregion

            #region Password Checks
            await PasswordCheckTasks(schedulerService, db);
            #endregion

            // DisableScheduler runs after all feature helpers, so the jobs it removes stay removed
            // even when their own flags registered them above, e.g. send-activity, dynamicAppFiles
            // and update-computer-description. Jobs such as system-tasks, syncAdGroups,
            // auto-provision and the password checks are left as the helpers set them.
            if (!configuration.DisableScheduler)
            {
                //check tasks
                RecurringJob.AddOrUpdate("check-tasks", () => schedulerService.CheckTasks(), "*/15 * * * *", new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });

                #region WorkSpaces
                // Receives the interval built above. The WorkspaceWeb log job is also registered
                // from inside this call.
                await WorkSpacesTasks(schedulerService, configuration, customSettings, interval, db);

                #endregion

                #region AppStream
                await AppStreamTasks(schedulerService, configuration, db);
                #endregion

            }
            else //remove
            {
                await DisableScheduler(configuration, db);
            }
        }

        private static void AppTasks(ISchedulerService schedulerService, PortalConfiguration configuration)
        {
            // The daily AD group sync at 04:30 is kept when either Applications or DynamicApps is
            // on; with both off the job is removed.
            if (configuration.Applications || configuration.DynamicApps)
            {
                //sync ad groups daily
                RecurringJob.AddOrUpdate("syncAdGroups", () => schedulerService.SyncGroups(), "30 4 * * *", new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });
            }
            else
            {
                RecurringJob.RemoveIfExists("syncAdGroups");
            }
        }

        private static void UpdateComputerDescriptionTasks(IActiveDirectoryService activeDirectoryService, PortalConfiguration configuration)
        {
            // Registers the computer description update daily at 19:30 when enabled.
            if (configuration.UpdateComputerDescription)
            {
                RecurringJob.AddOrUpdate(
                    "update-computer-description",
                    () => activeDirectoryService.AdWorkSpaceDescription(),
                    "30 19 * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }
            else
            {
                RecurringJob.RemoveIfExists("update-computer-description");
            }
        }

        private static async Task AutoDeleteTasks(ISchedulerService schedulerService, PortalConfiguration configuration, WsmContext db)
        {
            if (configuration.AutoDelete)
            {
                // The enabled date is set only on the first start with auto delete on. A failing
                // save is ignored, so job registration still goes ahead.
                if (configuration.AutoDeleteEnabledDate == null)
                {
                    try
                    {
                        configuration.AutoDeleteEnabledDate = DateTime.Today;
                        await db.SaveChangesAsync();
                    }
                    catch { }
                }

                RecurringJob.AddOrUpdate("auto-delete", () => schedulerService.AutoDeleteWorkSpaces(), "0 4 * * *", new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });
            }
            else
            {
                // Turning the feature off removes both job ids.
                RecurringJob.RemoveIfExists("mark-for-deletion");
                RecurringJob.RemoveIfExists("auto-delete");
            }
        }

        private static void AutoStopTasks(ISchedulerService schedulerService, PortalConfiguration configuration)
        {
            // GlobalAST registers the set-as-timeout job daily at 23:30.
            if (configuration.GlobalAST)
            {
                RecurringJob.AddOrUpdate(
                    "set-as-timeout",
                    () => schedulerService.UpdateASTimeout(),
                    "30 23 * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }
            else
            {
                RecurringJob.RemoveIfExists("set-as-timeout");
            }
        }

        private static void AutoProvisionTasks(ISchedulerService schedulerService, PortalConfiguration configuration)
        {
            if (configuration.AutoProvision)
            {
                // A zero frequency is treated as 15 minutes. The value is written back onto the
                // configuration object, so MMRTasks, which runs later, also sees 15.
                if (configuration.APFrequency == 0)
                    configuration.APFrequency = 15;

                string apFreq;
                if (configuration.APFrequency <= 59)
                {
                    apFreq = "*/" + configuration.APFrequency + " * * * *";
                    RecurringJob.AddOrUpdate("auto-provision", () => schedulerService.AutoProvision(),
                        apFreq, new RecurringJobOptions
                        {
                            TimeZone = TimeZoneInfo.Local
                        });
                }
                else
                {
                    apFreq = "*/59 * * * *";
                    RecurringJob.AddOrUpdate("auto-provision", () => schedulerService.AutoProvision(),
                        apFreq, new RecurringJobOptions
                        {
                            TimeZone = TimeZoneInfo.Local
                        });
                }
            }
            else
            {
                RecurringJob.RemoveIfExists("auto-provision");
            }
        }

        private static void MMRTasks(ISchedulerService schedulerService, PortalConfiguration configuration, CustomSettings customSettings)
        {
            // Gated by the custom settings MMR flag, but it reuses the auto-provision frequency
            // with the same zero default and 59-minute cap, so create-mmr and auto-provision share
            // one schedule.
            if (customSettings.MMR)
            {

                if (configuration.APFrequency == 0)
                    configuration.APFrequency = 15;

                string apFreq;
                if (configuration.APFrequency <= 59)
                {
                    apFreq = "*/" + configuration.APFrequency + " * * * *";
                    RecurringJob.AddOrUpdate("create-mmr", () => schedulerService.CreateMMR(),
                        apFreq, new RecurringJobOptions
                        {
                            TimeZone = TimeZoneInfo.Local
                        });
                }
                else
                {
                    apFreq = "*/59 * * * *";
                    RecurringJob.AddOrUpdate("create-mmr", () => schedulerService.CreateMMR(),
                        apFreq, new RecurringJobOptions
                        {
                            TimeZone = TimeZoneInfo.Local
                        });
                }
            }
            else
            {
                RecurringJob.RemoveIfExists("create-mmr");
            }
        }

        private static void UnhealthyRebootTasks(ISchedulerService schedulerService, PortalConfiguration configuration)
        {
            // Checks for unhealthy machines every 10 minutes while enabled.
            if (configuration.UnhealthyReboot)
            {
                RecurringJob.AddOrUpdate(
                    "reboot-unhealthy",
                    () => schedulerService.CheckUnHealthy(),
                    "*/10 * * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }
            else
            {
                RecurringJob.RemoveIfExists("reboot-unhealthy");
            }
        }

        private static void ActiveReportingTasks(ISchedulerService schedulerService, PortalConfiguration configuration)
        {
            // Sends the activity log daily at 03:00 while enabled.
            if (configuration.ActivityReporting)
            {
                RecurringJob.AddOrUpdate(
                    "send-activity",
                    () => schedulerService.SendActivityLog(),
                    "0 3 * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }
            else
            {
                RecurringJob.RemoveIfExists("send-activity");
            }
        }

        private static void CostOptimizerTasks(ISchedulerService schedulerService, PortalConfiguration configuration)
        {
            // The cost_estimator job is registered when CostOptimizer is false and removed when it
            // is true. It runs daily at 03:15.
            if (!configuration.CostOptimizer)
            {
                //daily get all hours
                RecurringJob.AddOrUpdate(
                    "cost_estimator",
                    () => schedulerService.GetAllHours(),
                    "15 3 * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }
            else
            {
                RecurringJob.RemoveIfExists("cost_estimator");
            }
        }

        private static async Task PasswordCheckTasks(ISchedulerService schedulerService, WsmContext db)
        {    
            // Registers one job per account that has both WorkSpaces and AD integration. Each job
            // is keyed by account id, so one account's failing check does not stop the others.
            // These jobs are registered whether or not the scheduler is disabled.
            var wsAccounts = await db.AWSAccounts.Where(x => x.WorkSpaces == true && x.ADIntegrated == true).ToListAsync();

            // Hangfire stores the method call with its argument value when the job is added, so
            // each job keeps its own AccountId rather than the loop variable.
            foreach (var item in wsAccounts)
            {
                //add task for each ws account in case one or any had wrong credentials
                RecurringJob.AddOrUpdate("check-passwords-" + item.AccountId, () => schedulerService.CheckPasswords(item.AccountId),
                    "30 4 * * *", new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }
        }

        private static async Task WorkSpacesTasks(ISchedulerService schedulerService, PortalConfiguration configuration, CustomSettings customSettings, string interval, WsmContext db)
        {
            if (configuration.WorkSpaces)
            {
                // Each WorkSpaces account gets its own update job, keyed by account id and run at
                // the shared interval.
                var wsAccounts = await db.AWSAccounts.Where(x => x.WorkSpaces == true).ToListAsync();

                foreach (var item in wsAccounts)
                {
                    //update, based on service update frequency
                    RecurringJob.AddOrUpdate("update-" + item.AccountId, () => schedulerService.UpdateWorkSpaces(item.AccountId), interval, new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });

                    // With reboot on, any per-account autoreboot job is removed and a single
                    // shared scheduleAutoReboot job runs at minute 1 of every hour. It is added
                    // inside the loop, so it exists only when at least one WorkSpaces account is
                    // found; repeating it just updates the same id.
                    if (configuration.Reboot)
                    {
                        RecurringJob.RemoveIfExists("autoreboot-" + item.AccountId);
                        RecurringJob.AddOrUpdate("scheduleAutoReboot", () => schedulerService.RebootAllWorkSpaces(), "1 */1 * * *", new RecurringJobOptions
                        {
                            TimeZone = TimeZoneInfo.Local
                        });
                    }
                }

                //get charge data
                RecurringJob.AddOrUpdate("get-charge-data", () => schedulerService.UpdateChargeDataAsync(), "30 2 * * *", new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });

                //update orphans
                RecurringJob.AddOrUpdate("update-orphans", () => schedulerService.UpdateOrphans(), "30 3 * * *", new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });

                //update tags
                RecurringJob.AddOrUpdate("update-tags", () => schedulerService.UpdateTags(), Cron.Daily, new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });
            }

            // Checked separately from the WorkSpaces flag, so log consumption runs every 10
            // minutes whenever this custom setting is on and the scheduler is enabled.
            if (customSettings.WorkspaceWeb)
            {
                RecurringJob.AddOrUpdate("workspace-web-log-consumption", () => schedulerService.ConsumeWorkspaceWebUserLogs(), "*/10 * * * *", new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });
            }
        }

        private static async Task AppStreamTasks(ISchedulerService schedulerService, PortalConfiguration configuration, WsmContext db)
        {
            if (configuration.AppStream)
            {

                // Each AppStream account gets three jobs keyed by its id: the fleet update at
                // minute 30 of every hour, usage every 10 minutes, and session data daily at
                // 05:30.
                var stAccounts = await db.AWSAccounts.Where(x => x.AppStream == true).ToListAsync();

                //update
                foreach (var item in stAccounts)
                {
                    RecurringJob.AddOrUpdate("appstreamupdate-" + item.AccountId, () => schedulerService.UpdateFleets(item.AccountId), "30 * * * *", new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });

                    //update usage
                    RecurringJob.AddOrUpdate("appstreamupdateusage-" + item.AccountId, () => schedulerService.UpdateFleetUsageData(item.AccountId), "*/10 * * * *", new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });

                    //update sessions
                    RecurringJob.AddOrUpdate("appstreamupdatesession-" + item.AccountId, () => schedulerService.UpdateSessionData(item.AccountId), "30 5 * * *", new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });

                }

                //app files
                if (configuration.DynamicApps)
                {
                    // Dynamic app files are built every 10 minutes, and only when AppStream is
                    // also on.
                    RecurringJob.AddOrUpdate("dynamicAppFiles", () => schedulerService.CreateASFiles(), "*/10 * * * *", new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
                }
                else
                {
                    RecurringJob.RemoveIfExists("dynamicAppFiles");
                }
            }
        }

        /// <summary>
        /// Removes the scheduler-driven jobs using the ids they were registered with. Per-account
        /// ids are rebuilt from the accounts currently flagged, so the account list decides which
        /// per-account jobs are removed.
        /// </summary>
        private static async Task DisableScheduler(PortalConfiguration configuration, WsmContext db)
        {
            //get all current configured accounts
            var workSpaceAccounts = await db.AWSAccounts.Where(x => x.WorkSpaces == true).ToListAsync();
            var stAccounts = await db.AWSAccounts.Where(x => x.AppStream == true).ToListAsync();

            RecurringJob.RemoveIfExists("check-tasks");

            foreach (var item in workSpaceAccounts)
            {
                RecurringJob.RemoveIfExists("update-" + item.AccountId);

                // The reboot jobs are removed only when Reboot is off and at least one WorkSpaces
                // account exists.
                if (!configuration.Reboot)   //remove if schedule disabled
                {
                    RecurringJob.RemoveIfExists("autoreboot-" + item.AccountId);
                    RecurringJob.RemoveIfExists("scheduleAutoReboot");
                }
            }

            RecurringJob.RemoveIfExists("get-charge-data");
            RecurringJob.RemoveIfExists("update-orphans");
            RecurringJob.RemoveIfExists("update-directories");
            RecurringJob.RemoveIfExists("update-tags");
            RecurringJob.RemoveIfExists("send-activity");
            RecurringJob.RemoveIfExists("dynamicAppFiles");
            RecurringJob.RemoveIfExists("update-computer-description");

            foreach (var item in stAccounts)
            {
                RecurringJob.RemoveIfExists("appstreamupdate-" + item.AccountId);
                RecurringJob.RemoveIfExists("appstreamupdateusage-" + item.AccountId);
                RecurringJob.RemoveIfExists("appstreamupdatesession-" + item.AccountId);
            }
        }
    }
}
