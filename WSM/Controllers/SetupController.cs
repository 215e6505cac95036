/*
 * Drives the first-run setup of the portal as a series of anonymous steps: checking for an older
 * install, connecting and migrating or importing the database, creating super admin accounts,
 * saving the initial portal configuration, and recycling the IIS application pool. Each step
 * action returns a partial view whose model reports how far that step has got, built from fresh
 * queries on each request. Shared state lives in the database: once a PortalConfiguration row
 * exists, IsSetupLocked refuses the server-changing actions to anyone but a signed-in SuperAdmin,
 * and CreateConfiguration refuses to add a second row. Validation helpers record problems in
 * ModelState rather than throwing, so CreateConfiguration saves only when every check has passed.
 */
using Amazon.SecurityToken;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services;
using Services.AmazonWsm;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Net;
using WSM.Data;
using WSM.Helpers;
using WSM.ViewModels.Setup;

namespace WSM.Controllers
{
    /// <summary>
    /// Every action here can be reached without signing in. Reuse after setup is limited by
    /// IsSetupLocked in Restart, MigrateDatabase and ImportDatabase, by the existing-configuration
    /// check in CreateConfiguration and by the admin-count check in CreateAdminAccount.
    /// </summary>
    [AllowAnonymous]
    public class SetupController : Controller
    {
        /// <summary>
        /// A context is created inside each action and disposed at the end of its using block.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        /// <summary>
        /// Supplies the connection string that MigrateDatabase passes to the migration runner.
        /// </summary>
        private readonly WSM.Configuration.DatabaseSettings _databaseSettings;
        /// <summary>
        /// Passed to the migration and import runners.
        /// </summary>
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;
        private readonly IConfigurationService _configurationService;

        private readonly UserManager<WsmUser> _userManager;
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly IUserStore<WsmUser> _userStore;
        private readonly IUserEmailStore<WsmUser> _emailStore;
        public SetupController(
             IDbContextFactory<WsmContext> contextFactory,
            WSM.Configuration.DatabaseSettings databaseSettings,
            Microsoft.AspNetCore.Hosting.IWebHostEnvironment env,
            IConfigurationService configurationService,
            UserManager<WsmUser> userManager,
            RoleManager<IdentityRole> roleManager
        )
        {
            _contextFactory = contextFactory;
            _databaseSettings = databaseSettings;
            _env = env;
            _configurationService = configurationService;
            _userManager = userManager;
            _roleManager = roleManager;
        }

        public async Task<IActionResult> Index()
        {
            // The view shows the value of the WSMCORE_SECRET_KEY environment variable, which is
            // null when the variable is unset.
            var model = new InitialSetupViewModel { AwsSecretKeyName = Environment.GetEnvironmentVariable("WSMCORE_SECRET_KEY") };
            
            using (var db = _contextFactory.CreateDbContext())
            {
                // The query reads a table in a separately named Portal database. Any failure, such
                // as that database or table not existing on this server, is treated as no older
                // installation.
                try
                {
                    // Check if an old version portal is already installed
                    model.OldVersionConfigExists = await db.Database.SqlQuery<int>($"SELECT CASE WHEN EXISTS (SELECT TOP 1 Id FROM [Portal].[dbo].[PortalModels]) THEN 1 ELSE 0 END AS 'Value'").FirstOrDefaultAsync() == 1; 
                }
                catch 
                {
                    model.OldVersionConfigExists = false;
                }
            }
            return View(model);
        }

        public async Task<IActionResult> Database()
        {
            // Only checks whether the variable is present; its value is not examined.
            var model = new DatabaseViewModel { IsEnviromentalVariableConfigured = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WSMCORE_SECRET_KEY")) };
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    // Opening and closing the connection proves the server and database can be
                    // reached before the configuration query tests whether the schema exists.
                    await db.Database.OpenConnectionAsync();
                    await db.Database.CloseConnectionAsync();

                    // The result is discarded; the call matters only for whether it throws.
                    var configuration = await _configurationService.GetConfiguration();

                    model.DatabaseStatus = DatabaseStatus.Complete;
                }
            }
            catch (Exception e)
            {
                // Status comes from the exception text. An exact match on the SQL Server
                // missing-object message for PortalConfiguration means the database answers but
                // has no tables yet (NoStructure). Any other failure, including a failed
                // connection, gives NotConnected.
                if (e.Message == "Invalid object name 'PortalConfiguration'.")
                {
                    model.DatabaseStatus = DatabaseStatus.NoStructure;
                }
                else
                {
                    model.DatabaseStatus = DatabaseStatus.NotConnected;
                }
            }

            // A second lookup separates "tables exist" from "a configuration row exists":
            // PortalConfigured is set to true only for a non-null result.
            try
            {
                var configuration = await _configurationService.GetConfiguration();
                if (configuration != null)
                {
                    model.PortalConfigured = true;
                }
            }
            catch 
            {
                model.PortalConfigured = false;
            }

            return PartialView(model);
        }

        public async Task<IActionResult> Authentication()
        {
            var model = new AuthenticationViewModel();
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    // Ensure user roles have been processed
                    var superAdminUsers = await _userManager.GetUsersInRoleAsync("SuperAdmin");
                    // If nobody holds SuperAdmin yet, the roles and a super admin are seeded
                    // first. The list was read before seeding, so the count check below still sees
                    // the earlier result.
                    if (!superAdminUsers.Any())
                    {
                        await ContextSeed.SeedRolesAsync(_userManager, _roleManager);
                        await ContextSeed.SeedSuperAdminAsync(_userManager, _roleManager);
                    }

                    // The flag needs two or more SuperAdmin users; with zero or one it stays
                    // false.
                    if (superAdminUsers.Count > 1)
                        { model.IsSuperAdminSetup = true; }
                }
            }
            catch { model.IsSuperAdminSetup = false; }

            return PartialView(model);
        }
        public async Task<IActionResult> Configuration()
        {
            var configuration = await _configurationService.GetConfiguration();
            // Once a configuration exists the form is not offered again, and the view only learns
            // that the portal is configured.
            if (configuration != null)
            {
                var configurationModel = new WSM.ViewModels.Setup.ConfigurationViewModel { IsPortalConfigured = true };
                return PartialView(configurationModel);
            }

            // Defaults for a new install: region eu-west-1, timeout 60, frequency 15, WorkSpaces
            // and SMTP TLS on, and the other feature switches off.
            var model = new ConfigurationViewModel
            {
                IsPortalConfigured = false,
                IsValid = true,
                Region = "eu-west-1",
                ASTimeout = 60,
                APFrequency = 15,
                LicInUse = 1,
                AwsBundles = false,
                RDP = false,
                DryRun = false,
                Reboot = false,
                AutoChange = false,
                Forest = false,
                UserRebuild = false,
                UserRestore = false,
                UserMigrate = false,
                MultiAccount = false,
                SMTPTLS = true,
                CloudPaging = false,
                WorkSpaces = true,
                AppStream = false,
                DisableScheduler = false,
                ActivityReporting = false,
                AutoDelete = false,
                UnhealthyReboot = false,
                DynamicApps = false,
                GlobalAST = false
            };

            // Pre-fills the account ID of the AWS credentials the process runs with, or an empty
            // string if that lookup fails.
            model.Account = await GetAwsAccount();

            return PartialView(model);
        }

        public async Task<IActionResult> CreateConfiguration(ConfigurationViewModel model)
        {
            var existingConfiguration = await _configurationService.GetConfiguration();
            // A second submission after configuration has been saved only redirects to the
            // configured state and never overwrites it.
            if (existingConfiguration != null)
            {
                return RedirectToAction("Configuration");
            }

            // The license is checked through the proxy only when the system proxy option is
            // ticked. An empty proxy string means a direct connection.
            await ValidateLicenseKey(model.Id, model.UseSystemProxy ? model.ProxyAddress : "");

            // Both checks report failures as ModelState errors, so the IsValid test below covers
            // them along with binding errors.
            ValidateActiveDirectory(model.ADUser, model.ADPwdDecrypted, model.NetBiosName, model.FQDN, model.DefaultUserOU);

            if (ModelState.IsValid)
            {
                // Feature switches and tuning values get fixed starting values here and are not
                // read from the form. Only identity, mail, AD, cost and proxy fields are copied
                // from the model. Guid.Parse throws if the license key is not in GUID form.
                var configuration = new PortalConfiguration
                {
                    Id = Guid.Parse(model.Id),
                    AccountId = model.Account,
                    Version = "6.0.0",
                    NetBiosName = model.NetBiosName,
                    FQDN = model.FQDN,
                    Region = model.Region,
                    SMTPServer = model.SMTPServer,
                    SMTPPort = model.SMTPPort,
                    SMTPTLS = model.SMTPTLS,
                    SMTPUser = model.SMTPUser,
                    SMTPPwd = model.SMTPPwd,
                    RemoteUser = model.RemoteUser,
                    RemotePwd = model.RemotePwd,
                    FromEmail = model.FromEmail,
                    DefaultUserOU = model.DefaultUserOU,
                    CostBucket = model.CostBucket,
                    ADPwd = model.ADPwd,
                    ADUser = model.ADUser,
                    PEmails = model.PEmails,
                    Applications = model.Applications,
                    AdminGroup = model.AdminGroup,
                    RDP = model.RDP,
                    DameWare = model.DameWare,
                    CostOptimizer = model.CostOptimizer,
                    DryRun = model.DryRun,
                    Reboot = model.Reboot,
                    LicenseCount = 1,
                    UpdateTime = DateTime.Now,
                    CreatedTime = DateTime.Now,
                    ExpiryTime = DateTime.Now,
                    WorkSpaces = true,
                    ASTimeout = 60,
                    APIRetry = 5,
                    APIJitter = 3000,
                    APFrequency = 15,
                    isValid = true,
                    DisableScheduler = false,
                    Forest = false,
                    LicenseCheckFailedCount = 0,
                    AppStream = false,
                    AutoChange = false,
                    ActivityReporting = false,
                    ServiceUpdateFrequency = 15,
                    AutoDelete = false,
                    AutoDeleteDays = 28,
                    AutoDeleteSafetyDays = 28,
                    AutoProvision = false,
                    AwsBundles = false,
                    CloudPaging = false,
                    DynamicApps = false,
                    GlobalAST = false,
                    HAMaster = false,
                    HASql = false,
                    HMU = 99,
                    LMU = 1,
                    HPU = 99,
                    LPU = 1,
                    HAWeb = false,
                    UserRestore = false,
                    UserRebuild = false,
                    UserMigrate = false,
                    UnhealthyReboot = false,
                    RetentionDays = 30,
                    OnPremise = false,
                    MultiAccount = false,
                    MultiRegion = false,                    
                    WsusPort = 8530,
                    UseSystemProxy = model.UseSystemProxy,
                    ProxyAddress = model.ProxyAddress,
                };

                // Records are saved in this order: configuration, then the master AWS account,
                // then custom settings.
                await _configurationService.AddConfiguration(configuration);

                // The master account record reuses the AD user name and password from the form, is
                // marked AD-integrated, and takes its dry-run and cost settings from the same form
                // values as the configuration.
                var awsAccount = new AWSAccount
                {
                    Account = model.ADUser,
                    PasswordDecrypted = model.ADPwd,
                    AccountId = model.Account,
                    ADIntegrated = true,
                    MasterAccount = true,
                    DryRun = model.DryRun,
                    CostBucket = model.CostBucket,
                    CostOptimizer = model.CostOptimizer,
                    WorkSpaces = true,
                    AppStream = false
                };

                await _configurationService.AddAwsAccount(awsAccount);

                var customSettings = await _configurationService.GetCustomSettings();

                // Custom settings are created only when none exist, so existing values are kept.
                if (customSettings == null)
                {
                    customSettings = new CustomSettings
                    {
                        PasswordExpiryDays = 7,
                        PasswordExpirySimulate = false,
                        LogLevel = 3,
                        AutoDeleteSimulate = false,
                        GetAlterateEmailFromAD = false,
                        CustomKMSKey = false,
                    };

                    await _configurationService.AddCustomSettings(customSettings);
                }

                return RedirectToAction("Configuration");
            }

            // On any validation error, the form is shown again with the posted values and the
            // errors.
            return PartialView("Configuration",  model);
        }

        /// <summary>
        /// Binds to the host named by the FQDN with Negotiate authentication using the supplied
        /// account. It then searches the whole subtree under the default user OU for person user
        /// objects that have a mail attribute. A failed bind, a bad OU distinguished name or no
        /// matches all end as one ModelState error on ADUser that carries the exception message.
        /// </summary>
        private void ValidateActiveDirectory(string username, string password, string netbios, string fqdn, string userOu)
        {
            try
            {
                NetworkCredential credentials = new NetworkCredential(username, password);
                string serverPath = fqdn;
                using (LdapConnection connection = new LdapConnection(serverPath))
                {
                    connection.Credential = credentials;
                    connection.AuthType = AuthType.Negotiate;
                    connection.Bind();

                    SearchRequest seraReq = new SearchRequest(
                        userOu,
                        "(&(objectClass=user)(objectCategory=person)(mail=*))",
                        System.DirectoryServices.Protocols.SearchScope.Subtree);

                    SearchResponse searchResponse = (SearchResponse)connection.SendRequest(seraReq);

                    // An OU that exists but holds no users with a mail attribute is rejected the
                    // same way as one that is missing.
                    if (searchResponse.Entries.Count == 0)
                    { throw new Exception("Default User OU not found."); }
                }
            }
            catch (Exception e)
            {
                ModelState.AddModelError("ADUser", e.Message);
            }
        }

        /// <summary>
        /// Asks AWS STS for the caller identity, using the SDK's default credential lookup, and
        /// returns its account ID. Any failure, such as missing credentials or no network, returns
        /// an empty string instead of throwing.
        /// </summary>
        private async Task<string> GetAwsAccount()
        {
            try
            {
                using AmazonSecurityTokenServiceClient stsClient = new AmazonSecurityTokenServiceClient();
                var getCallerIdentityResponse = await stsClient.GetCallerIdentityAsync(new Amazon.SecurityToken.Model.GetCallerIdentityRequest());
                return getCallerIdentityResponse.Account;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Asks the license service whether the key is valid, with usage 1, and expects the body to
        /// be a plain true or false. A non-success status, an unparsable body, false, or any
        /// network error all become one ModelState error on Id, so the caller never sees an
        /// exception.
        /// </summary>
        private async Task ValidateLicenseKey(string licenseKey, string proxy)
        {
            try
            {
                HttpClientHandler httpClientHandler;
                // With no proxy the handler keeps its default settings; otherwise requests go
                // through the given address. An address WebProxy cannot parse throws and is
                // reported as a license failure.
                if (string.IsNullOrEmpty(proxy))
                {
                    httpClientHandler = new HttpClientHandler();
                }
                else
                {
                    httpClientHandler = new HttpClientHandler();
                    httpClientHandler.Proxy = new System.Net.WebProxy(proxy);
                    httpClientHandler.UseProxy = true;
                }
                using (var client = new HttpClient(httpClientHandler))
                {
                    client.BaseAddress = new Uri($"https://dorlafen.example/api/license/");
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));


                    HttpResponseMessage response = await client.GetAsync("GetLicenseValid?id=" + licenseKey + "&usage=1");
                    if (response.IsSuccessStatusCode)
                    {
                        var responseString = await response.Content.ReadAsStringAsync();
                        // bool.Parse accepts only "true" or "false", in any letter case and with
                        // surrounding whitespace. Anything else throws and is handled in the
                        // catch.
                        bool isValid = bool.Parse(responseString);

                        if (!isValid) { throw new Exception("Invalid license key"); }
                    }
                    else
                    {
                        throw new Exception("Request not successful");
                    }
                }
            }
            catch
            {
                ModelState.AddModelError("Id", "Unable to validate license key");
            }
        }

        /// <summary>
        /// Creates one super admin from the form, as long as fewer than two users already hold the
        /// role.
        /// </summary>
        public async Task<IActionResult> CreateAdminAccount(AuthenticationViewModel model)
        {
            using(var db = _contextFactory.CreateDbContext())
            {
                if (ModelState.IsValid)
                {
                    // Ensure user roles have been processed
                    var superAdminUsers = await _userManager.GetUsersInRoleAsync("SuperAdmin");
                    // Seeds roles and a super admin on first use, in the same way as the
                    // Authentication action.
                    if (!superAdminUsers.Any())
                    {
                        await ContextSeed.SeedRolesAsync(_userManager, _roleManager);
                        await ContextSeed.SeedSuperAdminAsync(_userManager, _roleManager);
                    }
                    // Once two or more users hold SuperAdmin, no further account is created.
                    if (superAdminUsers.Count > 1)
                    {
                        model.IsSuperAdminSetup = true;
                        return RedirectToAction("Authentication");
                    }

                    // The email doubles as the user name and is marked as confirmed from the
                    // start.
                    var user = new WsmUser { FirstName = model.FirstName, LastName = model.LastName, Email = model.Email, UserName = model.Email, EmailConfirmed = true };
                    var createResult = await _userManager.CreateAsync(user, model.Password);

                    if (createResult.Succeeded)
                    {
                        var userId = await _userManager.GetUserIdAsync(user);

                        await _userManager.AddToRoleAsync(user, "SuperAdmin");
                    }
                    else
                    {
                        // Identity errors, such as password rule failures, go to the model-level
                        // error list so the form can show them.
                        foreach (var error in createResult.Errors)
                        {
                            ModelState.AddModelError(string.Empty, error.Description);
                        }
                        return PartialView("Authentication", model);
                    }
                    return RedirectToAction("Authentication");
                }
            }

            return PartialView("Authentication", model);
        }

        /// <summary>
        /// Recycles the PortalCore IIS application pool through the ADSI IIS provider. Returns 200
        /// with Recycled true, or 500 with the exception message if the provider call fails. After
        /// setup is locked, only a SuperAdmin may call it.
        /// </summary>
        public async Task<IActionResult> Restart()
        {
            if (await IsSetupLocked())
            {
                return Forbid();
            }
            string appPoolName = "PortalCore";

            try
            {
                using DirectoryEntry appPool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/" + appPoolName);
                appPool.Invoke("Recycle", null);
                appPool.CommitChanges();
                appPool.Close();

                return Ok(
                    new
                    {
                        Recycled = true
                    });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { Message = "Failed to recycle app pool", Error = ex.Message });
            }            
            
        }

        /// <summary>
        /// Returns a three-way code to its view. It is 1 when the connection opens and the
        /// configuration query runs, 0 when the connection opens but that query throws (for
        /// example, tables are missing), and -1 when no connection can be made.
        /// </summary>
        public async Task<IActionResult> ValidateDatabase()
        {
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    await db.Database.OpenConnectionAsync();
                    await db.Database.CloseConnectionAsync();

                    try
                    {
                        var configuration = await _configurationService.GetConfiguration();
                        return PartialView("ValidateDatabase", 1);
                    }
                    catch
                    {
                        return PartialView("ValidateDatabase", 0);
                    }
                }
            }
            catch
            {
                return PartialView("ValidateDatabase", -1);
            }
        }

        /// <summary>
        /// A signed-in SuperAdmin is never locked out. For anyone else, setup is locked once a
        /// configuration row exists. If the lookup throws, as it does before the database or its
        /// tables exist, setup stays open so a fresh install can go ahead.
        /// </summary>
        private async Task<bool> IsSetupLocked()
        {
            if (User.Identity?.IsAuthenticated == true && User.IsInRole("SuperAdmin"))
            {
                return false;
            }
            try
            {
                return await _configurationService.GetConfiguration() != null;
            }
            catch
            {
                return false;
            }
        }

        public async Task<IActionResult> MigrateDatabase()
        {
            if (await IsSetupLocked())
            {
                return Forbid();
            }
            // Runs the migration against the configured connection string and returns the runner's
            // result as the body of the 200 response.
            var runner = new MigrationRunner(_env);
            var result = await runner.RunMigrationAsync(_databaseSettings.ConnectionString);

            return Ok(result);
        }

        /// <summary>
        /// Unlike the other status actions, this one lets an exception from the configuration
        /// lookup propagate.
        /// </summary>
        public async Task<IActionResult> CheckConfiguration()
        {
            var configuration = await _configurationService.GetConfiguration();
            if (configuration == null)
            {
                return PartialView(false);
            }
            return PartialView(true);
        }

        public async Task<IActionResult> ImportDatabase(DatabaseViewModel model)
        {
            if (await IsSetupLocked())
            {
                return Forbid();
            }
            try
            {
                var runner = new DataImportRunner(_env, _contextFactory);
                // Imports data from the old database into the new one by name. Any failure becomes
                // a single error on OldDatabaseName.
                await runner.RunImportAsync(model.OldDatabaseName, model.NewDatabaseName);

                // Records the current time as the date auto-delete was enabled, only after the
                // import succeeds.
                await _configurationService.UpdateAutoDeleteEnabledDate(DateTime.Now);

                return RedirectToAction("Database");
            }
            catch (Exception)
            {
                ModelState.AddModelError("OldDatabaseName", "There was a problem importing the data, please check database names and logins have permission to both databases");
            }

            // From here the model is rebuilt in the same way as the Database action builds it, so
            // the view shown again displays the current connection and configuration status next
            // to the import error.
            model.IsEnviromentalVariableConfigured = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WSMCORE_SECRET_KEY"));
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    await db.Database.OpenConnectionAsync();
                    await db.Database.CloseConnectionAsync();

                    var configuration = await _configurationService.GetConfiguration();

                    model.DatabaseStatus = DatabaseStatus.Complete;
                }
            }
            catch (Exception e)
            {
                if (e.Message == "Invalid object name 'PortalConfiguration'.")
                {
                    model.DatabaseStatus = DatabaseStatus.NoStructure;
                }
                else
                {
                    model.DatabaseStatus = DatabaseStatus.NotConnected;
                }
            }

            try
            {
                var configuration = await _configurationService.GetConfiguration();
                if (configuration != null)
                {
                    model.PortalConfigured = true;
                }
            }
            catch
            {
                model.PortalConfigured = false;
            }

            return PartialView("Database", model);
        }

    }
}
