/*
 * Serves the portal's report pages. Each GET action gathers data from one or more injected
 * services, fills a view model and renders its view. The POST actions ending in Json return
 * filtered, ordered rows for client-side tables, and one action streams a CSV file. The services
 * sit in read-only fields set once in the constructor, and no action depends on another having run
 * first. The only calculation done here is the monthly provisioning summary, where a private
 * helper reduces each day's creation and deletion logs to per-day counts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Models.Dto;
using WSM.Helpers;
using Models;
using Models.Filtering;
using Models.Pagination;
using Services;
using Services.AmazonWsm;
using Utilities;
using WSM.ViewModels.Reports;
using WSM.ViewModels.Workspaces;

namespace WSM.Controllers;

public class ReportController : WsmController
{
    /// <summary>
    /// The configuration, workspace, logging and user services come from the service bundle; the
    /// audit, cost optimiser, Amazon and resources services come from their own constructor
    /// parameters.
    /// </summary>
    private readonly IConfigurationService _configurationService;
    private readonly IUserService _userService;
    private readonly IAuditService _auditService;
    private readonly ICostOptimiserService _costOptimiserService;
    private readonly IWorkspacesService _workspaceService;
    private readonly IAmazonWorkspaceService _amazonWorkspaceService;
    private readonly ILoggingService _loggingService;
    private readonly IResourcesService _resourcesService;
    
    public ReportController(IServiceBundle serviceBundle, IUserService userService, IAuditService auditService,
        ICostOptimiserService costOptimiserService, IAmazonWorkspaceService amazonWorkspaceService, IResourcesService resourcesService)
        : base(serviceBundle)
    {
        _configurationService = serviceBundle.ConfigurationService;
        _auditService = auditService;
        _costOptimiserService = costOptimiserService;
        _workspaceService = serviceBundle.WorkspacesService;
        _amazonWorkspaceService = amazonWorkspaceService;
        _loggingService = serviceBundle.LoggingService;
        _userService = serviceBundle.UserService;
        _resourcesService = resourcesService;
    }
    
    /// <summary>
    /// Fills the incoming model with the IsMRR result and the custom settings that decide whether
    /// usernames and real display names are shown, then renders it.
    /// </summary>
    public async Task<IActionResult> Workspaces(IndexViewModel model)
    {
        var customSettings = await _configurationService.GetCustomSettings();

        model.IsMmr = await IsMRR();
        model.ShowUsername = customSettings.DisplayUsername;
        model.ShowDisplayName = customSettings.DisplayRealName;
        return View(model);
    }

    public async Task<IActionResult> UserActivity()
    {
        var model = new UserActivityViewModel()
        {
            Usernames = await _userService.GetActivityUsers()
        };

        return View(model);
    }

    /// <summary>
    /// Turns one user's raw activity for the given date into metrics through UserActivityProcessor
    /// and returns a partial view, so the result can be inserted into an already loaded page.
    /// </summary>
    public async Task<IActionResult> UserActivityBreakdown(string username, DateTime date)
    {
        var workspaceActivity = await _userService.GetUserActivityData(username, date);
        var model = new UserActivityBreakdownViewModel()
        {
            Metrics = UserActivityProcessor.ProcessData(workspaceActivity),
            Date = date,
            Username = username
        };

        return PartialView(model);
    }

    
    /// <summary>
    /// Returns the filtered, ordered activity rows as JSON; the filtering and ordering are done by
    /// the user service from the posted request.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UserActivityJson(UserActivityDataRequest request)
    {
        var data = await _userService.GetFilteredOrderedUserActivityList(request);
        return Ok(data);
    }

    /// <summary>
    /// The file name carries local server time to the minute, so two exports made in the same
    /// minute get the same name.
    /// </summary>
    public async Task<IActionResult> GenerateUserActivityExport(string username)
    {
        var dataList = await _userService.GetActivityForExport(username);
        var stream = CsvHelper.ConvertToCsvStream(dataList);
        var filename = $"UserActivity-{DateTime.Now:yyyyMMddHHmm}.csv";
        
        return File(stream, "text/csv", filename);
    }
        
            
    public async Task<IActionResult> AuditLog()
    {
        // Records an audit entry under the current user's name before the page is built, so every
        // viewing of the audit log is itself audited.
        AddAudit("Administrator", "Audit Log Report Viewed", User.Identity!.Name);
        // The default range runs from midnight at the start of yesterday up to the current moment.
        var model = new AuditLogViewModel()
        {
            FromDate = DateTime.Today.AddDays(-1), ToDate = DateTime.Now
        };
        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> AuditLogJson(AuditLogDataRequest request)
    {
        var data = await _auditService.GetFilteredOrderedAuditLogList(request);
        return Ok(data);
    }
    
    /// <summary>
    /// Reuses the audit log view model and the same default range, but records no audit entry.
    /// </summary>
    public async Task<IActionResult> ErrorLog()
    {
        var model = new AuditLogViewModel()
        {
            FromDate = DateTime.Today.AddDays(-1), ToDate = DateTime.Now
        };
        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> ErrorLogJson(AuditLogDataRequest request)
    {
        var data = await _auditService.GetFilteredOrderedErrorLogList(request);
        return Ok(data);
    }
    
    public async Task<IActionResult> CostEstimator()
    {
        var portalConfiguration = await _configurationService.GetConfiguration();

        // DryMode passes the portal's dry-run setting to the view alongside the analysis
        // recommendations.
        var model = new CostEstimatorViewModel()
        {
            Recommendations = await _costOptimiserService.GetAnalysisRecommendationData(),
            DryMode = portalConfiguration.DryRun
        };
        return View(model);
    }
    [HttpPost]
    public async Task<IActionResult> CostEstimatorJson(CostOptimiserDataRequest request)
    {
        var data = await _costOptimiserService.GetAnalysisHourData(request);
        return Ok(data);
    }
    
    public async Task<IActionResult> CostSummary()
    {
        var portalConfiguration = await _configurationService.GetConfiguration();

        // The three cost lookups run one after another, each awaited before the next starts.
        var costSummaries = await _costOptimiserService.CostSummary();
        var costSummaryHighlight = await _costOptimiserService.CostSummaryHighlight();
        var costHistoryModel = await _costOptimiserService.CostHistory("Amazon WorkSpaces");
        
        // When no highlight exists the expensive cost falls back to 0, and when no workspace is
        // attached its running mode and compute type stay null.
        var model = new CostSummaryViewModel()
        {
            DryRun = portalConfiguration.DryRun,
            Summaries = costSummaries,
            Highlight = costSummaryHighlight.Highlight,
            ExpensiveWorkSpace = costSummaryHighlight.Highlight?.TotalCost ?? 0,
            ExpensiveWorkSpaceMode = costSummaryHighlight.Workspace?.RunningMode,
            ExpensiveWorkSpaceType = costSummaryHighlight.Workspace?.ComputeTypeName,
            CPU = costSummaryHighlight.CPU,
            Memory = costSummaryHighlight.Memory,
            CostHistory = costHistoryModel
        };
        
        return View(model);
    }

    public async Task<IActionResult> UnusedWorkspaces(int days)
    {
        // The day count is passed through unchecked, and the current user's name goes with it to
        // the workspace service.
        var unusedWorkspaces = await _workspaceService.UnusedWorkspaces(days, User.Identity.Name);

        var model = new UnusedWorkspacesViewModel()
        {
            Days = days,
            Workspaces = unusedWorkspaces
        };
        return View(model);
    }

    public async Task<IActionResult> Underprovisioned()
    {
        // Under- and over-provisioned reports share one view model and differ only in which
        // service query fills it.
        var model = new WorkspacePerformanceViewModel()
        {
            Workspaces = await _workspaceService.GetUnderprovisioned()
        };
        return View(model);
    }

    public async Task<IActionResult> Overprovisioned()
    {
        var model = new WorkspacePerformanceViewModel()
        {
            Workspaces = await _workspaceService.GetOverprovisioned()
        };
        return View(model);
    }

    public async Task<IActionResult> Orphaned()
    {
        string username = User.Identity!.Name;

        var model = new OrphanedViewModel()
        {
            Workspaces = await _workspaceService.GetOrphanedWorkspaces(username)
        };
        return View(model);
    }

    /// <summary>
    /// The ping flag is passed straight to the service lookup.
    /// </summary>
    public async Task<IActionResult> ComputeObjectsNoWorkspace(bool ping)
    {
        var model = new ComputeObjectViewModel()
        {
            ComputerObjects = await _workspaceService.GetComputeObjectsWithNoWorkspace(ping)
        };
        return View(model);
    }

    public async Task<IActionResult> TagReport()
    {
        // Tag names and tagged workspaces are fetched in two separate awaited calls.
        var model = new TagReportViewModel()
        {
            TagNames = await _workspaceService.TagNames(),
            Workspaces = await _workspaceService.GetWorkspaceWithTags()
        };

        return View(model);
    }

    public async Task<IActionResult> BundleImage()
    {
        var model = new BundleImageViewModel()
        {
            BundleImages = await _workspaceService.GetBundleImageData()
        };
        
        return View(model);
    }

    public async Task<IActionResult> WorkspaceQuotas()
    {

        var model = new WorkspaceQuotasViewModel()
        {
            Quotas = await  _amazonWorkspaceService.GetWorkspaceLimits()
        };
        
        return View(model);
    }

    public async Task<IActionResult> RunningHours()
    {
        string username = User.Identity!.Name;

        var model = new RunningHoursViewModel()
        {
            Workspaces = await _workspaceService.GetRunningHours(username)
        };
        
        return View(model);
    }

    public async Task<IActionResult> Recommendations()
    {
        var model = new RecommendationsViewModel();
        
        // A failure here is logged with Error severity, and the page still renders with
        // DirectoryWorkspaces left at the model's default.
        try
        {
            model.DirectoryWorkspaces = await _workspaceService.GetWorkspaceWithAlerts(10, -10);
        }
        catch (Exception ex)
        {
            _loggingService.CreateLog("Error: " + ex.Message, nameof(ReportController), nameof(Recommendations), LoggingSeverity.Error, ex);
        }

        return View(model);
    }
    
    public async Task<IActionResult> WorkspaceProvisioning(DateTime? date)
    {
        // Normalises to the first day of the month, so any date, or today when none is given,
        // selects that whole month.
        var reportDate = new DateTime((date ?? DateTime.Today).Year, (date ?? DateTime.Today).Month, 1);
        var model = new WorkspaceProvisioningViewModel()
        {
            Date = reportDate,
            Month = new DateTimeFormatInfo().GetMonthName(reportDate.Month)
        };

        var logs = await _workspaceService.GetWorkspaceProvisionLogs(reportDate);
        model.Raw = logs;
        model.Summary = GetProvisionLogSummary(logs, reportDate);
        
        return View(model);
    }

    /// <summary>
    /// Builds one DayChange for every day of the month, including days with no logs, so the result
    /// always has 28 to 31 entries.
    /// </summary>
    private List<DayChange> GetProvisionLogSummary(List<WorkspaceProvisionLog> logs, DateTime reportDate)
    {
        var summaries = new List<DayChange>();
        var creationCounted = new List<string>();
        var deletionCounted = new List<string>();
        int numberOfDays = DateTime.DaysInMonth(reportDate.Year, reportDate.Month);
        
        for (int day = 1; day <= numberOfDays; day++)
        {
            int creationCount = 0;
            int deletionCount = 0;
            var workingDate = new DateTime(reportDate.Year, reportDate.Month, day);
            // Keeps only that day's logs, ordered by time, so first and last below mean earliest
            // and latest of the day.
            var dailyActionLogs = logs.Where(x => x.LogDate.Date == workingDate).OrderBy(x => x.LogDate).ToList();

            // Counting runs once per log rather than once per workspace, so a workspace with
            // several logs that day is visited once for each of them.
            foreach (var log in dailyActionLogs)
            {
                // Collects every log for the same workspace on that day, in time order, to decide
                // how the current log is counted.
                var individualWorkspaceLogs = dailyActionLogs.Where(x =>
                    x.LogDate.Year == reportDate.Year &&
                    x.LogDate.Month == reportDate.Month &&
                    x.LogDate.Date.Day == day &&
                    x.WorkspaceId == log.WorkspaceId).OrderBy(x => x.LogDate).ToList();

                var multiple = individualWorkspaceLogs.Count % 2;
                // With an even number of logs, counting happens only when the workspace's earliest
                // log is a creation. For example, a creation at 09:00 and a deletion at 17:00 give
                // 1 created and 1 deleted, while a deletion followed by a creation adds nothing.
                if (individualWorkspaceLogs.Count > 1 && multiple == 0)
                {
                    if (individualWorkspaceLogs.FirstOrDefault().Creation && log.Creation)
                    {
                        creationCount++;
                        creationCounted.Add(log.WorkspaceId);
                    }
                    if (individualWorkspaceLogs.FirstOrDefault().Creation && log.Deletion)
                    {
                        deletionCount++;
                        deletionCounted.Add(log.WorkspaceId);
                    }
                    
                } else if (individualWorkspaceLogs.Count > 1 && individualWorkspaceLogs.Count % 2 != 0)
                {
                    if (object.ReferenceEquals(log, individualWorkspaceLogs.LastOrDefault()))
                    {
                        if (log.Creation)
                        {
                            creationCount++;
                            creationCounted.Add(log.WorkspaceId);
                        }
                        else
                        {
                            deletionCount++;
                            deletionCounted.Add(log.WorkspaceId);
                        }
                    }
                    
                } else if (log.Deletion)
                {
                    deletionCount++;
                    deletionCounted.Add(log.WorkspaceId);
                }
                else if (log.Creation)
                {
                    creationCount++;
                    creationCounted.Add(log.WorkspaceId);
                }
            }
            
            var changeLog = new DayChange()
            {
                Date = workingDate,
                Created = creationCount,
                Deleted = deletionCount
            };
            summaries.Add(changeLog);
        }

        return summaries;
    }

    public async Task<IActionResult> LocationReport()
    {
        // The location cache rows and the per-region counts come from two separate user-service
        // calls.
        var locationsData = await _userService.GetLocationCacheData();
        var regionSummary = await _userService.GetLocationSummaryCount();

        var model = new LocationReportViewModel()
        {
            Locations = locationsData,
            RegionSummary = regionSummary
        };
        
        return View(model);
    }

    public async Task<IActionResult> UsageAnalyser()
    {
        var configuration = await _configurationService.GetConfiguration();

        var analyserSummary = await _costOptimiserService.AnalyserSummary();
        var model = new UsageAnalyserViewModel
        {
            DryRun = configuration.DryRun,
            Hours = analyserSummary.Hours,
            Recommendations = analyserSummary.Recommendations
        };

        // When the cost optimiser is switched off, the view is always told it is in dry-run mode,
        // whatever the dry-run setting says.
        if (!configuration.CostOptimizer)
        {
            model.DryRun = true;
        }
        
        return View(model);
    }
}
