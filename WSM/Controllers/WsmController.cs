/*
 * Controller with shared plumbing for the application's controllers: current-user helpers,
 * configuration flags, first-run setup, licence enforcement and version checks. Services come from
 * one injected bundle, and the stored configuration record is the shared state that most methods
 * read and write back. Before each action, OnActionExecuting runs CheckLicense. CheckLicense
 * checks tamper markers on the configuration, calls FetchLicense against the remote licence API (a
 * valid result is cached for a minute), and updates the expiry and failure counters. A failed
 * check redirects to the License Invalid page, except for the configuration and license
 * controllers. GetLatestVersion and UpgradeAvailable compare the running version constant with
 * released versions.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Memory;
using Models.Filtering;
using Models;
using Models.Dto;
using Models.Exceptions;
using Newtonsoft.Json;
using Services;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;

namespace WSM.Controllers
{
    public class WsmController : Controller
    {
        private readonly IConfigurationService _configurationService;
        private readonly IUserService _userService;
        private readonly ILoggingService _loggingService;
        private readonly IWorkspacesService _workspacesService;
        private readonly IMemoryCache _cache;
        /// <summary>
        /// Running version; IsSetup copies it into the configuration, whose Version field is what
        /// CheckLicense reports with usage and what UpgradeAvailable compares against releases.
        /// </summary>
        internal const string _VERSION = "6.0.17";

        /// <summary>
        /// All services come from one bundle; the cache is the one FetchLicense uses for licence
        /// results.
        /// </summary>
        public WsmController(IServiceBundle serviceBundle)
        {
            _configurationService = serviceBundle.ConfigurationService;
            _userService = serviceBundle.UserService;
            _loggingService = serviceBundle.LoggingService;
            _workspacesService = serviceBundle.WorkspacesService;
            _cache = serviceBundle.Cache;
        }

        public string UserId
        {
            get
            {
                // Reads the NameIdentifier claim of the signed-in identity and returns null when
                // that claim is absent.
                var claim = ((ClaimsIdentity)User.Identity).FindFirst(ClaimTypes.NameIdentifier);
                return claim?.Value;
            }
        }

        public bool IsAdmin
        {
            get
            {
                // Uses an exact, case-sensitive match against the role names the user service
                // returns for UserId.
                string[] acceptedRoles = new string[] { "SuperAdmin" };
                var userRoles = _userService.GetRoles(UserId);
                return userRoles.Any(x => acceptedRoles.Any(y => x == y));
            }
        }

        public async Task<bool> IsSelfServiceDisabled()
        {
            var config = await _configurationService.GetConfiguration();
            // Returns false when no configuration record exists.
            return (config != null && config.DisableSelfService);
        }

        /// <summary>
        /// Returns false only when no configuration exists; otherwise it stamps the running version
        /// and, for cloud-hosted installs, fills in a missing region and account from AWS STS
        /// before returning true.
        /// </summary>
        public async Task<bool> IsSetup()
        {
            var setup = await _configurationService.GetConfiguration();

            if (setup == null)
            {
                return false;
            }

            // Update Version tracking
            if (string.IsNullOrEmpty(setup.Version) || setup.Version != _VERSION)
            {
                setup.Version = _VERSION;
                await _configurationService.UpdateConfiguration(setup);
            }

            // Cloud-only steps; on-premise installs skip the region and account lookups and go
            // straight to returning true.
            if (!setup.OnPremise)
            {
                if (string.IsNullOrEmpty(setup.Region))
                {
                    try
                    {
                        // The region comes from the STS client's default configuration; a failure
                        // here is only logged, so setup continues to the account step.
                        var stsClient = new Amazon.SecurityToken.AmazonSecurityTokenServiceClient();
                        var region = stsClient.Config.RegionEndpoint.SystemName;
                        setup.Region = region;
                        await _configurationService.UpdateConfiguration(setup);
                    }
                    catch (Exception ex)
                    {
                        _loggingService.CreateLog(ex.Message, "WsmController", "IsSetup", LoggingSeverity.Error);
                    }
                }

                if (string.IsNullOrEmpty(setup.AccountId))
                {
                    try
                    {
                        if (!setup.OnPremise)
                        {
                            // The caller-identity request is retried up to three times before the
                            // call fails.
                            var config = new Amazon.SecurityToken.AmazonSecurityTokenServiceConfig
                            { MaxErrorRetry = 3 };
                            var amzClient = new Amazon.SecurityToken.AmazonSecurityTokenServiceClient(config);
                            var requestIdentity = new Amazon.SecurityToken.Model.GetCallerIdentityRequest();
                            // Blocks on the async call; the returned Account is the AWS account
                            // that the server's credentials belong to.
                            Amazon.SecurityToken.Model.GetCallerIdentityResponse identity =
                                amzClient.GetCallerIdentityAsync(requestIdentity).GetAwaiter().GetResult();
                            setup.AccountId = identity.Account;
                            await _configurationService.UpdateConfiguration(setup);

                            var account = _configurationService.GetAwsAccount(identity.Account);
                            // The first time an account is seen, a master, AD-integrated account
                            // record is created, seeded from the cost, WorkSpaces, AppStream and
                            // optimizer settings of the configuration.
                            if (account == null)
                            {
                                var newAccount = new AWSAccount()
                                {
                                    AccountId = identity.Account,
                                    MasterAccount = true,
                                    Account = identity.Account,
                                    ADIntegrated = true,
                                    CostBucket = setup.CostBucket,
                                    WorkSpaces = setup.WorkSpaces,
                                    AppStream = setup.AppStream,
                                    AppStreamBucket = setup.AppStreamBucket,
                                    CostOptimizer = setup.CostOptimizer,
                                    DryRun = setup.DryRun
                                };
                                await _configurationService.AddAwsAccount(newAccount);
                            }

                            // Records the discovered account id with the configuration service
                            // whether or not a new account record was added.
                            _configurationService.UpdateAccountId(identity.Account);
                        }
                    }
                    catch (Exception ex)
                    {
                        _loggingService.CreateLog($"Server has no AWS access to EC2 Meta Data. Check if on Premise - {ex.Message} - {DateTime.Now}", "WsmController", "IsSetup", LoggingSeverity.Critical);
                        // Unlike the region step, a failure here is logged and then rethrown as a
                        // CustomException, so callers of IsSetup see the error.
                        throw new CustomException("System has no Access to EC2 Meta Data", "This error will occur if the system is being hosted on an onPremise Webserver or if a proxy is in use preventing access to the EC2 metadata on the localhost");
                    }
                }
            }

            return true;
        }

        public async Task<bool> IsMRR()
        {
            try
            {
                var setup = await _configurationService.GetCustomSettings();
                if (setup == null)
                {
                    return false;
                }
                // Returns the MMR flag from custom settings; a missing record gives false, and so
                // does any exception, which is also logged as critical.
                return setup.MMR;
            }
            catch (Exception ex)
            {
                _loggingService.CreateLog(ex.Message, "WsmController", "IsMRR", LoggingSeverity.Critical);
                return false;
            }
        }

        public async Task<bool> IsApps()
        {
            try
            {
                var setup = await _configurationService.GetConfiguration();
                // A missing configuration and a null Applications value both give false.
                return setup?.Applications ?? false;
            }
            catch (Exception ex)
            {
                _loggingService.CreateLog(ex.Message, "WsmController", "IsApps", LoggingSeverity.Critical);
                return false;
            }
        }

        public void AddAudit(string eventName, string message, string workSpace = null)
        {
            // Records the audit under the current identity's name and leaves the last two fields
            // null.
            _loggingService.CreateAudit(eventName, message, workSpace, User.Identity.Name, null, null);
        }

        /// <summary>
        /// Decides whether the application may run, and on most paths writes the outcome back to
        /// the configuration record.
        /// </summary>
        public async Task<bool> CheckLicense()
        {
            var cfg = await _configurationService.GetConfiguration();
            // This count is taken before the null check, so the WorkSpaces count is read even when
            // no configuration exists.
            var inUse = _workspacesService.GetWorkSpacesCount();
                       
            if (cfg == null)
            {
                return false;
            }

            // Tamper markers: SaltDecrypted must equal the licence count as text, and
            // HashDecrypted must equal the day-of-year of ExpiryTime, so an expiry on day 60 must
            // pair with "60". The markers are only checked when both are set.
            if (cfg.SaltDecrypted != null && cfg.HashDecrypted != null)
            {
                // A mismatch disables the system: it clears the valid flag, sets the failure
                // counter to 10, moves the expiry to yesterday, saves, and returns false.
                if (cfg.SaltDecrypted != cfg.LicenseCount.ToString() )
                {
                    AddAudit("Check License failed ", "System Disabled", "UserCount manually changed in DB");
                    _loggingService.CreateLog("Check License failed - System Disabled - UserCount manually changed in DB", "WsmController", "CheckLicense", LoggingSeverity.Error);
                    cfg.isValid = false;
                    cfg.UpdateTime = DateTime.Now;
                    cfg.LicenseCheckFailedCount = 10;
                    cfg.ExpiryTime = DateTime.Today.AddDays(-1);
                    await _configurationService.UpdateConfiguration(cfg);
                    return false;
                }

                if (cfg.HashDecrypted != cfg.ExpiryTime.DayOfYear.ToString())
                {
                    AddAudit("AC4273 Check License failed 3998", "System Disabled", "Expiry Date manually changed in DB");
                    _loggingService.CreateLog("Check License failed - System Disabled - Expiry Date manually changed in DB", "WsmController", "CheckLicense", LoggingSeverity.Error);
                    cfg.isValid = false;
                    cfg.UpdateTime = DateTime.Now;
                    cfg.LicenseCheckFailedCount = 10;
                    cfg.ExpiryTime = DateTime.Today.AddDays(-1);
                    await _configurationService.UpdateConfiguration(cfg);
                    return false;
                }
            }

            // Sends the configuration id, the usage count and the stored version to the remote
            // licence service.
            var license = await FetchLicense(cfg.Id.ToString(), inUse, cfg.Version);

            if (license.IsValid && license.Connected)
            {
                // A valid, connected licence refreshes the count, derives both markers again,
                // pushes the expiry one month ahead and clears the failure counter.
                cfg.LicenseCount = license.LicensePurchased;
                cfg.SaltDecrypted = license.LicensePurchased.ToString();
                cfg.isValid = true;
                cfg.ExpiryTime = DateTime.Now.AddMonths(1);
                cfg.HashDecrypted = cfg.ExpiryTime.DayOfYear.ToString();

                cfg.UpdateTime = DateTime.Now;
                cfg.LicenseCheckFailedCount = 0;
                await _configurationService.UpdateConfiguration(cfg);

                return true;
            }
            else
            {
                if (!(license.Connected))
                {
                    _loggingService.CreateLog("Check License failed", "WsmController", "CheckLicense", LoggingSeverity.Error);

                    // The first unreachable check (counter null or 0) opens an eight-day grace
                    // period and derives the expiry marker again so the next tamper check still
                    // passes; later failures only increment the counter.
                    if (cfg.LicenseCheckFailedCount == null || cfg.LicenseCheckFailedCount == 0)
                    {
                        cfg.LicenseCheckFailedCount = 1;
                        cfg.ExpiryTime = DateTime.Now.AddDays(8);
                        cfg.HashDecrypted = cfg.ExpiryTime.DayOfYear.ToString();
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);
                    }
                    else
                    {
                        cfg.LicenseCheckFailedCount = cfg.LicenseCheckFailedCount + 1;
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);

                        // Reaching 10 unreachable checks adds an extra log entry but does not by
                        // itself disable the system.
                        if (cfg.LicenseCheckFailedCount >= 10)
                        {
                            _loggingService.CreateLog("Check License failed - Unable to call home", "WsmController", "CheckLicense", LoggingSeverity.Error);
                        
                        }
                    }

                    // Once the grace expiry has passed, the check returns false, which makes
                    // OnActionExecuting redirect; until then it returns true and logs a warning
                    // with the expiry time.
                    if (cfg.ExpiryTime <= DateTime.Now)
                    {
                        AddAudit("Check License failed 4046", "System Disabled", "License Check");
                        _loggingService.CreateLog("Check License failed - System Disabled","WsmController", "CheckLicense", LoggingSeverity.Critical);
                        cfg.isValid = true;
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);
                        return false;
                    }
                    else if (cfg.ExpiryTime >= DateTime.Now)
                    {
                        _loggingService.CreateLog("Check License failed - System will be disabled (" + cfg.ExpiryTime.ToString() + ")", "WsmController", "CheckLicense", LoggingSeverity.Critical);
                        cfg.isValid = true;
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);

                        if (cfg.LicenseCheckFailedCount >= 10)
                        {
                            // The audit entry is added only once the failure counter has reached
                            // 10 while the grace period is still running.
                            AddAudit("Check License failed 4062", "System will be Disabled " + cfg.ExpiryTime.ToString(), "License Check");
                        }



                        return true;
                    }
                }
                else
                {
                    // Reachable but not valid: the tamper markers are checked again, and if both
                    // still match the method falls through and returns false without saving.
                    if (cfg.SaltDecrypted != cfg.LicenseCount.ToString())
                    {
                        AddAudit("Check License failed 4071", "System Disabled", "UserCount manually changed in DB");
                        _loggingService.CreateLog("Check License failed - System Disabled UserCount manually changed in DB", "WsmController", "CheckLicense", LoggingSeverity.Critical);
                        cfg.isValid = false;
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);
                        return false;
                    }

                    if (cfg.HashDecrypted != cfg.ExpiryTime.DayOfYear.ToString())
                    {
                        AddAudit("Check License failed 4080", "System Disabled", "Expiry Date manually changed in DB");
                        _loggingService.CreateLog("Check License failed - System Disabled Expiry Date manually changed in DB", "WsmController", "CheckLicense", LoggingSeverity.Critical);
                        cfg.isValid = false;
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);
                        return false;
                    }
                  
                 
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a cached licence only if it is valid; otherwise it queries the remote service
        /// with three sequential GETs: the purchased count, a usage report with the version, and
        /// validity for the given usage.
        /// </summary>
        public async Task<WorkspacesManagerLicense> FetchLicense(string id, int inUse, string version)
        {
            var cacheKey = $"License_{id}";

            if (_cache.TryGetValue(cacheKey, out WorkspacesManagerLicense license))
            {
                // An invalid cached entry is ignored and a fresh remote query is made.
                if (license.IsValid)
                {
                    return license;
                }
            }

            try
            {
                var cfg = await _configurationService.GetConfiguration();
                var baseUrl = "https://dorlafen.example/api/license/";
                var license2 = new WorkspacesManagerLicense() { Id = id, LicenseInUse = inUse, IsValid = false };

                // The proxy address and the UseProxy switch both come from the configuration
                // record.
                using var handler = new HttpClientHandler()
                {
                    Proxy = new WebProxy(cfg.ProxyAddress),
                    UseProxy = cfg.UseSystemProxy
                };
                using var client = new HttpClient(handler);
                client.BaseAddress = new Uri(baseUrl);
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Blocking waits keep these calls synchronous, and all three requests are sent
                // before any status is checked.
                var getLicenseResponse = client.GetAsync("getlicense?id=" + id).GetAwaiter().GetResult();
                var setLicenseInUse = client.GetAsync($"SetUsage2?id={id}&usercount={inUse}&version={version}").GetAwaiter().GetResult();
                var licenseValid = client.GetAsync($"GetLicenseValid?id={id}&usage={inUse}").GetAwaiter().GetResult();

                // Only the status of the purchased-count response decides the Connected flag.
                if (getLicenseResponse.IsSuccessStatusCode)
                {
                    string jsonLicenseResponse = getLicenseResponse.Content.ReadAsStringAsync().Result;
                    int data = JsonConvert.DeserializeObject<int>(jsonLicenseResponse);
                    license2.LicensePurchased = data;

                    string jsonLicenseValidResponse = licenseValid.Content.ReadAsStringAsync().Result;
                    // The validity body is a JSON string, so it is deserialized to text and then
                    // parsed: a body of "true" becomes the text true and then the boolean true.
                    string dataLicenseValid = JsonConvert.DeserializeObject<string>(jsonLicenseValidResponse);
                    license2.IsValid = Boolean.Parse(dataLicenseValid);

                    license2.Connected = true;


                    if (license2.IsValid)
                    {
                        // Only valid results are cached, for one minute, so an invalid or
                        // unreachable result is queried again on the next call.
                        _cache.Set(cacheKey, license2, TimeSpan.FromMinutes(1));
                    }

                }
                else
                {
                    license2.Connected = false;
                    _loggingService.CreateLog($"Unable to fetch license ({getLicenseResponse.StatusCode})", "WsmController", "FetchLicense", LoggingSeverity.Critical);
                }

                return license2;
            }
            catch (Exception ex)
            {
                _loggingService.CreateLog("Error getting license", "WsmController", "FetchLicense", LoggingSeverity.Critical, ex);
                // Any exception, including a parse failure, yields a disconnected, invalid
                // licence, which CheckLicense treats as an unreachable server.
                return new WorkspacesManagerLicense() { Id = id, LicenseInUse = inUse, IsValid = false, Connected = false };
            }
        }

        /// <summary>
        /// Runs CheckLicense synchronously before each action, then lets allow-listed controllers
        /// through and redirects all others to License/Invalid when the check fails.
        /// </summary>
        public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext filterContext)
        {
            var allowedUrls = new string[] { "configuration", "license" };

            //here we check which controller (or other request parameter to establisha whitelist):
            var controller = filterContext.HttpContext.GetRouteData().Values["controller"];

            // Cannot use async here...
            var isValid = CheckLicense().GetAwaiter().GetResult(); ;

            // Controller names are lower-cased and compared against the allow-list; the licence
            // check above has already run, with its configuration updates and audits, even for
            // these controllers.
            if (controller != null && allowedUrls.Any(x => x == controller.ToString().ToLower()))
            {
                //if controller is in our whitelist it is never redirected:
                return;
            }

            // If License is invalid redirect to the invalid license page
            if (!(isValid))
            {                
                filterContext.Result = new RedirectResult(Url.Action("Invalid", "License"));
                return;
            }

        }

        /// <summary>
        /// Returns the deserialized release information on success; on a non-success status or an
        /// exception it returns a new, empty SystemInformation.
        /// </summary>
        public async Task<SystemInformation> GetLatestVersion()
        {
            var baseUrl = "https://dorlafen.example/api/license/";
            var systemInformation = new Models.Dto.SystemInformation();
            var config = await _configurationService.GetConfiguration();

            using var handler = new HttpClientHandler()
            {
                Proxy = new WebProxy(config.ProxyAddress),
                UseProxy = config.UseSystemProxy
            };
            using var client = new HttpClient(handler);
            {
                try
                {
                    client.BaseAddress = new Uri(baseUrl);
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var response = await client.GetAsync("getversion");
                    if (response.IsSuccessStatusCode)
                    {
                        string jsonSystemInformation = response.Content.ReadAsStringAsync().Result;
                        return JsonConvert.DeserializeObject<Models.Dto.SystemInformation>(jsonSystemInformation); ;
                    }
                }
                catch (Exception ex)
                {
                    _loggingService.CreateLog($"Error gettings version - {ex.Message} - {DateTime.Now}", "WsmController", "GetVersion", LoggingSeverity.Critical, ex);
                }
            }
            return systemInformation;
        }

        /// <summary>
        /// Returns true when either the stable or the beta release is newer than the running
        /// version.
        /// </summary>
        public bool UpgradeAvailable(SystemInformation info)
        {
            if (isNewerVersion(_VERSION, info.StableVersion))
            {
                return true;
            }

            if (isNewerVersion(_VERSION, info.BetaVersion))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the first three dot-separated numeric parts from left to right, and the first
        /// part that differs decides. For 6.0.17 against 6.1.0, 6 equals 6, then 1 &gt; 0 returns
        /// true. Equal versions return false; fewer than three parts or non-numeric parts throw.
        /// </summary>
        private bool isNewerVersion(string currentVersion, string newVersion)
        {
            var currentParts = currentVersion.Split('.');
            var newParts = newVersion.Split('.');

            for (int i = 0; i < 3; i++)
            {
                int currentPart = int.Parse(currentParts[i]);
                int newPart = int.Parse(newParts[i]);

                if (newPart > currentPart) return true;
                if (newPart < currentPart) return false;
            }

            return false;
        }

        /// <summary>
        /// Makes the same three remote calls as FetchLicense, but awaited, uncached and without
        /// exception handling; Connected is set to true only when the purchased-count request
        /// succeeds.
        /// </summary>
        public async Task<LicenseInformation> GetLicense(string id, int inUse, string version)
        {
            var cfg = await _configurationService.GetConfiguration();
            var baseUrl = "https://dorlafen.example/api/license/";
            var licenseInformation = new LicenseInformation() { Id = id, InUse = inUse };
            using var handler = new HttpClientHandler()
            {
                Proxy = new WebProxy(cfg.ProxyAddress),
                UseProxy = cfg.UseSystemProxy
            };
            using var client = new HttpClient(handler);
            client.BaseAddress = new Uri(baseUrl);
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var getLicenseResponse = await client.GetAsync("getlicense?id=" + id);
            var setLicenseInUse = await client.GetAsync("SetUsage2?id=" + id + "&usercount=" + inUse.ToString() + "&version=" + version);
            var licenseValid = await client.GetAsync("GetLicenseValid?id=" + id + "&usage=" + inUse.ToString());

            if (getLicenseResponse.IsSuccessStatusCode)
            {
                string jsonLicenseResponse = getLicenseResponse.Content.ReadAsStringAsync().Result;
                int data = JsonConvert.DeserializeObject<int>(jsonLicenseResponse);
                licenseInformation.Purchased = data;

                string jsonLicenseValidResponse = licenseValid.Content.ReadAsStringAsync().Result;
                string dataLicenseValid = JsonConvert.DeserializeObject<string>(jsonLicenseValidResponse);
                licenseInformation.Valid = Boolean.Parse(dataLicenseValid);

                licenseInformation.Connected = true;
            }
            else
            {
                _loggingService.CreateLog($"Error getting licnse - {getLicenseResponse.StatusCode} - {DateTime.Now}", "WsmController", "GetLicense", LoggingSeverity.Error);
            }
            return licenseInformation;
        }

        /// <summary>
        /// Flattens every model-state error message into a single list of strings.
        /// </summary>
        protected List<string> ModelStateErrors()
        {
            return ModelState.Values
                      .SelectMany(m => m.Errors)
                      .Select(e => e.ErrorMessage)
                      .ToList();
        }

    }
}
