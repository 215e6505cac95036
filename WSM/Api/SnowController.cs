/*
 * Provides two POST endpoints through which an external caller creates or terminates WorkSpaces.
 * Each endpoint reads the stored configuration, compares the request's ApiKey with the text of
 * that configuration's Id, and only on a match hands the DTO's fields to the Amazon workspace
 * service.
 */
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Dto;
using Services;
using Services.AmazonWsm;

namespace WSM.Api
{
    [Route("api/[controller]")]
    [ApiController]
    public class SnowController : ControllerBase
    {
        private readonly ILoggingService _loggingService;
        private readonly IConfigurationService _configurationService;
        private readonly IAmazonWorkspaceService _amazonWorkspaceService;

        /// <summary>
        /// Logging and configuration come from the shared service bundle, while the Amazon
        /// workspace service is injected on its own.
        /// </summary>
        public SnowController(IServiceBundle serviceBundle, IAmazonWorkspaceService amazonWorkspaceService)
        {
            _loggingService = serviceBundle.LoggingService;
            _configurationService = serviceBundle.ConfigurationService;
            _amazonWorkspaceService = amazonWorkspaceService;
        }

        /// <summary>
        /// Builds an information-level audit entry attributed to "System". The empty catch means a
        /// failure to write the audit never reaches the caller.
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

        [HttpPost("CreateWorkSpace")]
        public async Task<IActionResult> CreateWorkSpace(SnowCreateDto model)
        {
            // First check API key
            var configuration = await _configurationService.GetConfiguration();
            // The comparison ignores case, so a key that differs from the Guid text only in letter
            // case still matches. A missing configuration rejects every request.
            if (configuration is null || !string.Equals(configuration.Id.ToString(), model.ApiKey,
                    StringComparison.OrdinalIgnoreCase))
            {
                // JsonResult is sent with status 200, so callers must read the body to tell a
                // rejected key from success.
                return new JsonResult("Invalid API key");
            }

            // The API key is also forwarded to the creation call along with the workspace
            // settings.
            await _amazonWorkspaceService.SnowCreate(model.Samaccount, model.Directoryid, model.Bundleid, model.Mode,
                model.EncryptRootVolume, model.EncryptUserVolume, model.ApiKey);
            return Ok();
        }

        [HttpPost("TerminateWorkSpace")]
        public async Task<IActionResult> TerminateWorkSpace(SnowCreateDto model)
        {
            // First check API key
            var configuration = await _configurationService.GetConfiguration();
            if (configuration is null || !string.Equals(configuration.Id.ToString(), model.ApiKey,
                    StringComparison.OrdinalIgnoreCase))
            {
                return new JsonResult("Invalid API key");
            }

            // Termination reuses the creation DTO and reads only its WorkSpaceId, Samaccount and
            // Directoryid.
            await _amazonWorkspaceService.SnowTerminateWorkspace(model.WorkSpaceId, model.Samaccount, model.Directoryid);
            return Ok();
        }
    }
}
