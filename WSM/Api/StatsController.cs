/*
 * Receives usage statistics and activity events reported for WorkSpaces, and also offers create
 * and terminate endpoints that answer with strings. Post stores a stat and then runs
 * PerformSystemChecksAndAlerts. That method averages the last 12 stats and hands the result to
 * HandleAlerts, which moves a signed AlertCount up when the machine runs hot, down when it runs
 * cold and one step toward zero otherwise. At plus or minus 10 it records a compute alert and
 * picks a one-step type change, emailing the user if auto change is enabled. The workspace record
 * is the shared state: averages, counter, pending change and alert time are all set on one object
 * and saved once at the end of HandleAlerts. ValidateCode issues six-digit reboot codes and audits
 * every outcome.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Dto;
using Services;
using Services.AmazonWsm;

namespace WSM.Api
{
    [ApiController]
    [Route("api/[controller]")]
    public class StatsController : ControllerBase
    {
        private readonly ILoggingService _loggingService;
        private readonly IConfigurationService _configurationService;
        private readonly IWorkspacesService _workspacesService;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IAmazonWorkspaceService _amazonWorkspaceService;
        private readonly ICommunicationService _communicationService;
        private readonly ITaskService _taskService;
        private readonly IStatService _statService;

        /// <summary>
        /// The bundle supplies logging, configuration and workspace lookup; the other services are
        /// injected directly.
        /// </summary>
        public StatsController(IServiceBundle serviceBundle, IAmazonWorkspaceService amazonWorkspaceService,
            IStatService statService, ICommunicationService communicationService, ITaskService taskService, IAmazonCoreService amazonCoreService)
        {
            _loggingService = serviceBundle.LoggingService;
            _configurationService = serviceBundle.ConfigurationService;
            _workspacesService = serviceBundle.WorkspacesService;
            _amazonWorkspaceService = amazonWorkspaceService;
            _statService = statService;
            _communicationService = communicationService;
            _taskService = taskService;
            _amazonCoreService = amazonCoreService;
        }

        /// <summary>
        /// Builds an information-level audit entry attributed to "System" and swallows any failure
        /// so auditing cannot break a request.
        /// </summary>
        private void AddAudit(string message, string workSpace, string username, string eventName, bool actionRequired)
        {
            try
            {
                WsmLog audit = new WsmLog
                {
                    LogDateTime = DateTime.Now, User = username, EventBy = "System", EventName = eventName,
                    Message = message, ActionRequired = actionRequired, WorkSpace = workSpace,
                    Severity = LoggingSeverity.Information
                };
                _loggingService.CreateAudit(audit);
            }
            catch
            {
            }
        }

        [HttpPost("Post")]
        public async Task<IActionResult> Post(Stat model)
        {
            // An invalid model is rejected before anything is stored.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The hourly stat is written first, so the averages computed afterwards can include it
            // if GetLastXStats returns it.
            try
            {
                // Update Hourly Stat for usage reporting
                await _statService.UpdateStats(model);
                // Update database with the last alert count and average stats
                await _statService.UpdateWorkspaceStats(model);
                // Perform system checks and alerts
                await PerformSystemChecksAndAlerts(model);
            }
            catch (Exception ex)
            {
                // Every failure in the three steps ends here, including the missing-configuration
                // and missing-workspace exceptions. It is written both to the file log and to the
                // logging service, and a 400 with no body is returned.
                _amazonCoreService.WriteToFile($"SC32 error {ex.Message} {DateTime.Now}");
                _loggingService.CreateLog(ex.Message, "StatController", "Post", LoggingSeverity.Error, ex,
                    LogSource.Api);
                return BadRequest();
            }

            return Ok();
        }

        [HttpGet("Test")]
        public async Task<IActionResult> Test()
        {
            return Ok();
        }

        [HttpPost("PostActivity")]
        public async Task<IActionResult> PostActivity(WorkspaceActivity model)
        {
            // When the model is invalid, nothing is stored and the method still falls through to a
            // 200.
            if (ModelState.IsValid)
            {
                try
                {
                    await _statService.AddActivity(model);

                    // The workspace is looked up by ComputeTypeName, the same key Post uses, and
                    // may be null.
                    DirectoryWorkspace workspace = await _workspacesService.GetWorkspace(model.ComputeTypeName);

                    // Check for task list

                    if (model.Activity.Trim() == "User Login" || model.Activity.Contains("Resumed"))
                    {
                        // The login and resume test is case-sensitive, and a null Activity throws
                        // inside the try, which produces the 400 below. On a match, LastConnect is
                        // saved and every task returned for this workspace with the argument 600
                        // is deleted.
                        if (workspace is not null)
                        {
                            workspace.LastConnect = DateTime.Now;
                            await _workspacesService.UpdateWorkspace(workspace);

                            var tasks = await _taskService.Get(workspace.WorkSpId, 600);
                            if (tasks.Any())
                            {
                                await _taskService.Delete(tasks);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _amazonCoreService.WriteToFile("SC77 error " + ex.Message + " " + DateTime.Now);
                    _loggingService.CreateLog(ex.Message, "StatController", "PostActivity", LoggingSeverity.Error, ex,
                        LogSource.Api);
                    return BadRequest("Unable to update activity");
                }
            }

            return Ok();
        }

        [HttpPost("ValidateCode")]
        public async Task<string> ValidateCode(string apiKey, string userName, string registrationCode, string domain,
            string code)
        {
            // First check API key
            var configuration = await _configurationService.GetConfiguration();
            // Both sides are upper-cased so that letter case is ignored. A missing configuration
            // rejects every call.
            if (configuration is null || configuration.Id.ToString().ToUpper() != apiKey.ToUpper())
            {
                return "Invalid API Key";
            }

            string returnData = string.Empty;
            try
            {
                // For example, domain "CORP" and userName "jsmith" give the lookup key
                // CORP\jsmith.
                var username = domain + "\\" + userName;

                var workspaceList = _workspacesService.GetWorkspacesByUsername(username);

                // The match count picks the outcome: more than one gives "MultipleAccounts",
                // exactly one gives a fresh code, and none gives "Invalid". Each outcome writes an
                // audit row.
                if (workspaceList.Count > 1)
                {
                    returnData = "MultipleAccounts";
                    // The row is stored already completed and expired, so it cannot be redeemed as
                    // a code.
                    RebootRequestAudit multiRebootRequestAudit = new RebootRequestAudit()
                    {
                        EventTime = DateTime.Now,
                        Username = username,
                        Code = "MultipleAccounts",
                        Completed = true,
                        Expired = true,
                        RegistrationCode = registrationCode
                    };
                    await _workspacesService.CreateRebootRequestAudit(multiRebootRequestAudit);
                }
                else if (workspaceList.Count == 1)
                {
                    returnData = System.Security.Cryptography.RandomNumberGenerator
                        .GetInt32(0, 1000000) // Creates a number between 0 and 1 million.
                        .ToString("D6"); // Creates a 6 digit string, with left padded zeroes.

                    // This is the only branch that stores an open row (not completed, not
                    // expired), holding the generated code against the registration code.
                    RebootRequestAudit rebootRequestAudit = new RebootRequestAudit()
                    {
                        EventTime = DateTime.Now,
                        Username = username,
                        Code = returnData,
                        Completed = false,
                        Expired = false,
                        RegistrationCode = registrationCode
                    };
                    await _workspacesService.CreateRebootRequestAudit(rebootRequestAudit);
                }
                else
                {
                    returnData = "Invalid";
                    // As with multiple accounts, the row is closed at creation.
                    RebootRequestAudit invalidRebootRequestAudit = new RebootRequestAudit()
                    {
                        EventTime = DateTime.Now,
                        Username = username,
                        Code = "Invalid",
                        Completed = true,
                        Expired = true,
                        RegistrationCode = registrationCode
                    };
                    await _workspacesService.CreateRebootRequestAudit(invalidRebootRequestAudit);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown. The caller gets whatever returnData held at
                // the failure: empty if the lookup failed, or the value already chosen if only the
                // audit write failed.
                _amazonCoreService.WriteToFile("SC547 error " + ex.Message + " " + DateTime.Now);
                _loggingService.CreateLog(ex.Message, "StatController", "ValidateCode", LoggingSeverity.Error, ex,
                    LogSource.Api);
            }

            return returnData;
        }

        [HttpPost("CreateWorkspace")]
        public async Task<string> CreateWorkspace(SnowCreateDto model)
        {
            // First check API key
            var configuration = await _configurationService.GetConfiguration();
            // This endpoint shares the creation DTO and service call with the Snow controller, but
            // answers with a plain string: the rejection text, or an empty string on success.
            if (configuration is null || configuration.Id.ToString().ToUpper() != model.ApiKey.ToUpper())
            {
                return "Invalid API Key";
            }

            await _amazonWorkspaceService.SnowCreate(model.Samaccount, model.Directoryid, model.Bundleid, model.Mode,
                model.EncryptRootVolume, model.EncryptUserVolume, model.ApiKey);
            return string.Empty;
        }

        [HttpPost("TerminateWorkspace")]
        public async Task<string> TerminateWorkspace(SnowCreateDto model)
        {
            // First check API key
            var configuration = await _configurationService.GetConfiguration();
            // The key check is the same case-insensitive comparison as in CreateWorkspace.
            if (configuration is null || configuration.Id.ToString().ToUpper() != model.ApiKey.ToUpper())
            {
                return "Invalid API Key";
            }

            await _amazonWorkspaceService.SnowTerminateWorkspace(model.WorkSpaceId, model.Samaccount,
                model.Directoryid);
            return string.Empty;
        }

        /// <summary>
        /// The two lookups happen before the null checks, and either missing record throws so that
        /// Post returns 400.
        /// </summary>
        private async Task PerformSystemChecksAndAlerts(Stat model)
        {
            var portalConfiguration = await _configurationService.GetConfiguration();
            var workspace = await _workspacesService.GetWorkspace(model.ComputeTypeName);

            if (portalConfiguration is null)
            {
                throw new Exception("Portal Configuraiton does not exist");
            }

            if (workspace is null)
            {
                throw new Exception($"Unable to find WorkSpace ({model.ComputeTypeName})");
            }

            // The last 12 stats form the averaging window. An empty list makes the Average calls
            // throw, which Post also turns into a 400.
            var stats = await _statService.GetLastXStats(model.ComputeTypeName, 12);

            // Processor values are cast to double so that both averages come back as double.
            double averageMemoryUsage = stats.Average(x => x.MemoryInUse);
            double averageProcessorUsage = stats.Average(x => (double)x.ProcessorInUse);
            
            // This call must run before HandleAlerts: it turns a null AlertCount into 0. Otherwise
            // the increments stay null and CreateComputeAlert's AlertCount.Value would throw.
            UpdateWorkspaceAverages(workspace, averageMemoryUsage, averageProcessorUsage);
            await HandleAlerts(workspace, portalConfiguration, averageMemoryUsage, averageProcessorUsage);
        }

        /// <summary>
        /// Rounds to two decimals, for example 45.678 to 45.68. The values are only set here;
        /// HandleAlerts does the save.
        /// </summary>
        private void UpdateWorkspaceAverages(DirectoryWorkspace workspace, double averageMemoryUsage,
            double averageProcessorUsage)
        {
            workspace.AP = Math.Round(averageProcessorUsage, 2);
            workspace.AM = Math.Round(averageMemoryUsage, 2);
            if (workspace.AlertCount is null)
            {
                workspace.AlertCount = 0;
            }
        }

        /// <summary>
        /// Hot takes priority over cold. With HPU 80, HMU 80, LPU 10 and LMU 20, averages of CPU 5
        /// and memory 85 count as hot, because either high value is enough. Cold needs both
        /// averages at or below their low limits.
        /// </summary>
        private async Task HandleAlerts(DirectoryWorkspace workspace, PortalConfiguration settings,
            double averageMemoryUsage, double averageProcessorUsage)
        {
            bool isRunningHot = averageProcessorUsage >= settings.HPU ||
                                averageMemoryUsage >= settings.HMU;
            bool isRunningCold = averageProcessorUsage <= settings.LPU &&
                                 averageMemoryUsage <= settings.LMU;

            if (isRunningHot)
            {
                workspace.AlertCount++;
            }
            else if (isRunningCold)
            {
                workspace.AlertCount--;
            }
            else
            {
                // In the neutral band the counter decays by one toward zero, for example 3 to 2 or
                // -2 to -1, so brief spikes do not build up to an alert.
                if (workspace.AlertCount > 0)
                {
                    workspace.AlertCount--;
                }
                else if (workspace.AlertCount < 0)
                {
                    workspace.AlertCount++;
                }
            }

            // This is computed in every case but only used in the hot or cold branch.
            bool shouldLogAlert = ShouldLogAlert(workspace, isRunningHot, isRunningCold);

            // CreateComputeAlert is called on every hot or cold reading and returns early itself
            // when logging is not due. A neutral reading is the only path that can clear a pending
            // auto change.
            if (isRunningHot || isRunningCold)
            {
                await CreateComputeAlert(workspace, shouldLogAlert);
                if (shouldLogAlert)
                {
                    PerformAutoChange(workspace, settings, isRunningHot);
                }
            }
            else
            {
                ResetAutoChange(workspace);
            }

            // The averages, counter and any auto-change fields set above are saved here in a
            // single update.
            await _workspacesService.UpdateWorkspace(workspace);
        }

        /// <summary>
        /// While a change recommended within the last seven days is outstanding, hot or cold
        /// readings raise no alert. An alert set partway through day 1 suppresses through day 8,
        /// because AddDays(7) is compared with midnight of today. Otherwise an alert is due once
        /// the counter reaches 10 or -10. Since the counter moves by one per stat, that takes at
        /// least ten consecutive hot (or cold) readings starting from zero.
        /// </summary>
        private bool ShouldLogAlert(DirectoryWorkspace workspace, bool isRunningHot, bool isRunningCold)
        {
            if (workspace.AutoChangeAlertTime is not null && (isRunningHot || isRunningCold) &&
                workspace.AutoChangeAlertTime.Value.AddDays(7) >= DateTime.Today)
            {
                return false;
            }

            return workspace.AlertCount >= 10 || workspace.AlertCount <= -10;
        }

        private async Task CreateComputeAlert(DirectoryWorkspace workspace, bool shouldLogAlert)
        {
            if (!shouldLogAlert)
            {
                return;
            }

            // EventCount keeps its sign, so cold alerts are stored with negative counts.
            var computeAlert = new ComputeAlert
            {
                EventCount = workspace.AlertCount.Value,
                AlertTime = DateTime.Now,
                WorkSpace = workspace.WorkSpId,
                WorkSpaceId = workspace.DirectoryWorkspaceId,
                Username = workspace.Username
            };
            await _statService.CreateComputeAlert(computeAlert);
        }

        /// <summary>
        /// The recommendation is based on OriginalType, not on ChangeTypeTo, so repeated alerts
        /// keep proposing the same one-step change.
        /// </summary>
        private void PerformAutoChange(DirectoryWorkspace workspace, PortalConfiguration settings, bool isRunningHot)
        {
            string alert;
            string targetType;

            if (isRunningHot)
            {
                alert = GetUpgradeRecommendation(workspace, out targetType);
            }
            else
            {
                alert = GetDowngradeRecommendation(workspace, out targetType);
            }

            // A null target means OriginalType has no next step (VALUE when cold, POWER when hot,
            // or any unlisted string), so nothing changes.
            if (targetType is not null)
            {
                // The email and AutoChangePending depend on the AutoChange setting. ChangeTypeTo
                // and AutoChangeAlertTime are set either way, which starts the seven-day
                // suppression in ShouldLogAlert.
                if (settings.AutoChange)
                {
                    var body = $@"
                        <p>Hello, this is an automated message sent from the AWS WorkSpace Management Portal</p>
                        <p>Based on the Memory & Processor utilisation the system would like to recommend a change to your WorkSpace type so that the performance of your WorkSpace is optimised.</p>
                        <p>{alert}</p>
                        <p>A change to the Workspace Type will require a reboot goto the <a href='{settings.PortalURL}'>WorkSpaces Management Portal</a></p>
                    ";
                    _communicationService.SendSimpleCommunication(body, "AWS WorkSpace Information",
                        settings.FromEmail, workspace.Email);
                    workspace.AutoChangePending = true;
                }

                workspace.ChangeTypeTo = targetType;
                workspace.AutoChangeAlertTime = DateTime.Now;
            }
        }

        private string GetUpgradeRecommendation(DirectoryWorkspace workspace, out string targetType)
        {
            targetType = null;
            string alert = "The average performance metrics indicate that the WorkSpace should be upgraded to the ";

            // The match is exact and case-sensitive. POWER has no upgrade, and for PERFORMANCE the
            // target is still set to POWER even though the message asks for a manual upgrade.
            switch (workspace.OriginalType)
            {
                case "VALUE":
                    targetType = "STANDARD";
                    alert += "STANDARD Compute Type.";
                    break;
                case "STANDARD":
                    targetType = "PERFORMANCE";
                    alert += "PERFORMANCE Compute Type.";
                    break;
                case "PERFORMANCE":
                    targetType = "POWER";
                    alert +=
                        "POWER Compute Type. Approval will be required for this and a Manual upgrade performed by the IT Department.";
                    break;
            }

            return alert;
        }

        private string GetDowngradeRecommendation(DirectoryWorkspace workspace, out string targetType)
        {
            targetType = null;
            string alert = "The average performance metrics indicate that the WorkSpace should be downgraded to the ";

            // This mirrors the upgrade ladder: VALUE has no downgrade.
            switch (workspace.OriginalType)
            {
                case "STANDARD":
                    targetType = "VALUE";
                    alert += "VALUE Compute Type.";
                    break;
                case "PERFORMANCE":
                    targetType = "STANDARD";
                    alert += "STANDARD Compute Type.";
                    break;
                case "POWER":
                    targetType = "PERFORMANCE";
                    alert += "PERFORMANCE Compute Type.";
                    break;
            }

            return alert;
        }

        private void ResetAutoChange(DirectoryWorkspace workspace)
        {
            // This runs only on neutral readings, once the last recommendation is at least seven
            // days old measured from the current time. It clears the pending change and sets
            // AlertCount back to 0, overriding the one-step decay applied just before.
            if (workspace.AutoChangeAlertTime is not null &&
                workspace.AutoChangeAlertTime <= DateTime.Now.AddDays(-7))
            {
                workspace.AutoChangePending = false;
                workspace.AutoChangeAlertTime = null;
                workspace.AlertCount = 0;
                workspace.ChangeTypeTo = null;
            }
        }
    }
}
