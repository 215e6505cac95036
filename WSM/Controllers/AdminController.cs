/*
 * Serves the admin dashboard and its audit log feed to users who meet the admin navigation policy.
 * Index first checks the licence and sends unlicensed portals to the configuration settings page. It
 * then flags low disk space and loads or creates the user's tile configuration. Next it fetches
 * workspace statistics and counts, appends one AdminTile per enabled setting to the bound view
 * model, and renders it. Most tile percentages share one factor derived from the total workspace
 * count. FetchJsonAuditLogData passes a posted filter request to the logging service and returns
 * the result as JSON.
 */
namespace WSM.Controllers
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Models;
    using Models.Dto;
    using Models.Filtering;
    using Models.Pagination;
    using Services;
    using Services.AmazonWsm;
    using ViewModels.Admin;

    /// <summary>
    /// The policy guards both actions, so a request that fails it never reaches the licence check
    /// or the audit data.
    /// </summary>
    [Authorize(Policy = "Permissions.Navigation.Admin")]
    public class AdminController : WsmController
    {
        private readonly ILoggingService _loggingService;
        private readonly IUserService _userService;
        private readonly IConfigurationService _configurationService;
        private readonly ITaskService _taskService;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IAmazonWorkspaceService _amazonWorkspaceService;

        /// <summary>
        /// The bundle supplies the logging, user and configuration services and is also passed to
        /// the base controller; the task and cloud services are injected separately.
        /// </summary>
        public AdminController(
            IServiceBundle serviceBundle,
            ITaskService taskService,
            IAmazonCoreService amazonCoreService,
            IAmazonWorkspaceService amazonWorkspaceService)
            : base(serviceBundle)
        {
            this._loggingService = serviceBundle.LoggingService;
            this._userService = serviceBundle.UserService;
            this._configurationService = serviceBundle.ConfigurationService;
            this._taskService = taskService;
            this._amazonCoreService = amazonCoreService;
            this._amazonWorkspaceService = amazonWorkspaceService;
        }

        public async Task<IActionResult> Index(IndexViewModel model)
        {
            // Check license permits this screen.
            var licensePresent = await this.CheckLicense();
            // Returning here, before any disk or cloud queries run, means an unlicensed portal
            // does no further dashboard work.
            if (!licensePresent)
            {
                return this.RedirectToAction("Settings", "Configuration");
            }

            // Any failure to read either drive, such as a machine with no D: volume, lands in the
            // catch below; the dashboard still renders and LowDiskSpace keeps whatever value it
            // already had.
            try
            {
                // 5GB
                var threshold = 5000000000L;
                var driveC = new DriveInfo("C:");
                var driveD = new DriveInfo("D:");

                // One drive under the threshold is enough to raise the flag: C: with 4,200,000,000
                // bytes free sets it even when D: has plenty of space.
                if (driveC.AvailableFreeSpace < threshold || driveD.AvailableFreeSpace < threshold)
                {
                    model.LowDiskSpace = true;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged as Critical with its details attached and is not
                // rethrown, so the page load continues.
                this._loggingService.CreateLog(
                    "Unable to fetch drive info - " + ex.Message,
                    nameof(AdminController),
                    nameof(this.Index),
                    LoggingSeverity.Critical,
                    ex);
            }

            var tileConfiguration = this._userService.GetUserTileConfiguration(this.UserId);
            // A user with no stored configuration gets a default one created and used, and the
            // code below reads its flags without any further null check.
            if (tileConfiguration == null)
            {
                tileConfiguration = this._userService.CreateDefaultTileConfiguration(this.UserId);
            }

            var portalDetailsTask = this._configurationService.GetCustomSettings();
            // The configuration is awaited here because the Licenses tile needs its LicenseCount.
            var portalConfiguration = await this._configurationService.GetConfiguration();

            // These three figures are fetched on every request, whichever tiles are enabled; the
            // other counts below are fetched only inside their own tile branch.
            var workspaceStats = this._amazonWorkspaceService.GetWorkspaceStats();
            var tasks = this._taskService.GetIncompleteTasksCount();
            var autoDeleteScheduled = this._amazonWorkspaceService.ScheduledTerminationCount();

            // This is the percentage step for one workspace, so multiplying it by a count gives
            // that count's share of the total. With 40 workspaces the step is 2.5, so 6 unhealthy
            // ones give 15. A zero total gives a step of 0, so every share becomes 0 instead of
            // dividing by zero.
            var workspacePercent = workspaceStats.Total != 0
                ? 100d / workspaceStats.Total
                : 0d;

            model.TileConfiguration = tileConfiguration;
            // Tiles are appended in the order of the blocks below, so moving a block changes the
            // tile's position in the list.
            model.Tiles = new List<AdminTile>();

            if (tileConfiguration.UnHealthy)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.NumericWProgress,
                    Percent = workspacePercent * workspaceStats.Unhealthy,
                    Description = "Unhealthy WorkSpaces",
                    Value = workspaceStats.Unhealthy.ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("Workspaces", "Report", new { State = "UNHEALTHY", FilterTitle = "Unhealthy" }),
                });
            }

            if (tileConfiguration.Healthy)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.NumericWProgress,
                    Percent = workspacePercent * workspaceStats.Healthy,
                    Description = "Healthy WorkSpaces",
                    Value = workspaceStats.Healthy.ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("Index", "Workspaces"),
                });
            }

            // Checks if theres an MRR license
            var isMrr = await this.IsMRR();
            // The standby tile needs both an MRR licence and the user's setting; its report link
            // filters on workspace type 2.
            if (isMrr && tileConfiguration.StandbyWorkSpaces)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.NumericWProgress,
                    Percent = workspacePercent * workspaceStats.StandBy,
                    Description = "Standby WorkSpaces",
                    Value = workspaceStats.StandBy.ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("Workspaces", "Report", new { WorkspaceType = 2, FilterTitle = "StandyBy" }),
                });
            }

            if (tileConfiguration.Stopped)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.NumericWProgress,
                    Percent = workspacePercent * workspaceStats.Stopped,
                    Description = "Stopped WorkSpaces",
                    Value = workspaceStats.Stopped.ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("Workspaces", "Report", new { State = "STOPPED", FilterTitle = "Stopped" }),
                });
            }

            // The link passes a 28-day window to the unused-workspaces report.
            if (tileConfiguration.Unused)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.NumericWProgress,
                    Percent = workspacePercent * workspaceStats.Unused,
                    Description = "Unused WorkSpaces",
                    Value = workspaceStats.Unused.ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("UnusedWorkspaces", "Report", new { days = 28 }),
                });
            }

            // The link opens the workspace list pre-searched for "connected".
            if (tileConfiguration.Connected)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.NumericWProgress,
                    Percent = workspacePercent * workspaceStats.Connected,
                    Description = "Connected Users",
                    Value = workspaceStats.Connected.ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("Index", "Workspaces", new { search = "connected" }),
                });
            }

            if (tileConfiguration.Licenses)
            {
                // This Percent compares workspaces with licences rather than with the workspace
                // total. With 50 licences and 40 workspaces, 100/50 = 2 and 2 × 40 = 80. Value
                // shows the licence count itself.
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.NumericWProgress,
                    Percent = (double)(new decimal(100) / Convert.ToDecimal(portalConfiguration.LicenseCount)) * workspaceStats.Total,
                    Description = "Portal Licenses",
                    Value = portalConfiguration.LicenseCount.ToString(),
                    TextClass = "text-info",
                });
            }

            if (tileConfiguration.AlwaysOn)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.NumericWProgress,
                    Percent = workspacePercent * workspaceStats.AlwaysOn,
                    Description = "Always On",
                    Value = workspaceStats.AlwaysOn.ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("Workspaces", "Report", new { runningMode = "ALWAYS_ON", FilterTitle = "Always On" }),
                });
            }

            if (tileConfiguration.AutoStop)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.NumericWProgress,
                    Percent = workspacePercent * workspaceStats.AutoStop,
                    Description = "AutoStop",
                    Value = workspaceStats.AutoStop.ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("Workspaces", "Report", new { runningMode = "AUTO_STOP", FilterTitle = "Auto Stop" }),
                });
            }

            if (tileConfiguration.DisabledUser)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.IconTile,
                    IconClass = "fa-duotone fa-user-slash fs-5x",
                    Description = "Disabled Users",
                    Value = workspaceStats.AdDisabled.ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("Orphaned", "Report"),
                });
            }

            // The text turns red whenever any orphaned desktops exist and stays blue otherwise.
            if (tileConfiguration.Orphaned)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.IconTile,
                    IconClass = "fa-duotone fa-display-slash fs-5x",
                    Description = "Orphaned",
                    Value = workspaceStats.Orphaned.ToString(),
                    TextClass = workspaceStats.Orphaned > 0 ? "text-danger" : "text-info",
                    Url = Url.Action("Orphaned", "Report"),
                });
            }

            // The rate exception count is queried only when this tile is enabled.
            if (tileConfiguration.RateExceptions)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.IconTile,
                    IconClass = "fa-duotone fa-server fs-5x",
                    Description = "API Rate Exeptions",
                    Value = this._amazonCoreService.RateExceptionsCount().ToString(),
                    TextClass = "text-info",
                });
            }

            if (tileConfiguration.Disconnects)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.IconTile,
                    IconClass = "fa-duotone fa-signal-slash fs-5x",
                    Description = "Recently Disconnected",
                    Value = workspaceStats.Disconnects.ToString(),
                    TextClass = "text-info",
                });
            }

            if (tileConfiguration.AvailableIPs)
            {
                // The directory lookup runs only for this tile; the value reads as available IPs
                // over directory count, for example "120 / 3".
                var ipAvailability = this._amazonWorkspaceService.GetDirectoryIpAvailability();

                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.IconTile,
                    IconClass = "fa-duotone fa-chart-network fs-5x",
                    Description = "Available IPs",
                    Value = $"{ipAvailability.AvailableIpCount} / {ipAvailability.DirectoryCount}",
                    TextClass = "text-info",
                    Url = Url.Action("Directories", "Resource"),
                });
            }

            // The tile is hidden when no tasks are outstanding, even if the user has enabled it.
            if (tileConfiguration.OutStandingTasks && tasks > 0)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.IconTile,
                    IconClass = "fa-duotone fa-list-check fs-5x",
                    Description = "Outstanding Tasks",
                    Value = tasks.ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("Index", "TaskQueue"),
                });
            }

            // This tile is not governed by the tile configuration: it appears for every admin
            // whenever at least one termination is scheduled and links to the task queue.
            if (autoDeleteScheduled > 0)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.IconTile,
                    IconClass = "fa-duotone fa-trash-can-clock text-danger fs-5x",
                    Description = "Scheduled for Deletion",
                    Value = autoDeleteScheduled.ToString(),
                    TextClass = "text-danger",
                    Url = Url.Action("Index", "TaskQueue"),
                });
            }

            // The recommendation count is fetched only when this tile is enabled.
            if (tileConfiguration.Recommendations)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.IconTile,
                    IconClass = "fa-duotone fa-wand-magic-sparkles text-info fs-5x",
                    Description = "Recommendations",
                    Value = this._amazonWorkspaceService.WorkspaceAlertRecommendationCount().ToString(),
                    TextClass = "text-info",
                    Url = Url.Action("Recommendations", "Report"),
                });
            }

            // This tile depends on the disk check at the top of the method and is always the last
            // one added.
            if (model.LowDiskSpace)
            {
                model.Tiles.Add(new AdminTile
                {
                    TileType = AdminTileType.IconTile,
                    IconClass = "fa-duotone fa-hard-drive fs-5x",
                    Description = "Low Disk Space",
                    Value = "Warning",
                    TextClass = "text-danger",
                });
            }

            return this.View(model);
        }

        /// <summary>
        /// Returns the filtered, ordered audit list from the logging service in a 200 response,
        /// serialized by the MVC output formatter; all filtering and ordering happen inside the
        /// service.
        /// </summary>
        [HttpPost]
        public IActionResult FetchJsonAuditLogData(WorkspaceDataRequest request)
        {
            var filteredList = this._loggingService.GetFilteredOrderedAuditList(request);
            return this.Ok(filteredList);
        }
    }
}
