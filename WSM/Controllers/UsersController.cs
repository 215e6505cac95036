/*
 * Serves the user-management pages of a portal that links Active Directory accounts to Amazon
 * WorkSpaces desktops. Each action first reads the portal configuration. It then queries or
 * changes the directory through PrincipalContext, calls the WorkSpaces API, or does both. Results
 * are recorded in the WsmContext database through short-lived contexts from the factory. Creating
 * a user saves the AD account first, pauses, and then reloads it to set extra attributes before
 * any workspace request is sent. Copying a user instead saves a PortalTask whose Id links the
 * copied tags and whose step UpdateTask advances. Posted forms rebuild their option lists before
 * they are shown again with errors.
 */
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.AD;
using Models.Dto;
using Services;
using Services.AmazonWsm;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using WSM.ViewModels.Users;
using Context = Models.Context;
namespace WSM.Controllers
{
    /// <summary>
    /// Actions return full views, partial views or JSON. For the posted forms, a JSON reply of {
    /// Valid = true } is the success signal, and every other reply re-renders the form with
    /// ModelState errors.
    /// </summary>
    public class UsersController : WsmController
    {
        private IConfigurationService _configurationService;
        private IActiveDirectoryService _activeDirectoryService;
        private IWorkspacesService _workspacesService;
        private IAmazonWorkspaceService _amazonWorkspaceService;
        private IResourcesService _resourcesService;
        private IAmazonCoreService _amazonCoreService;
        private ILoggingService _loggingService;
        private ReportService _reportService;
        /// <summary>
        /// Every database use below creates and disposes its own context from this factory, so no
        /// context is shared between actions or helper calls.
        /// </summary>
        private IDbContextFactory<Context.WsmContext> _dbContextFactory;
        private ITaskService _taskService;
        /// <summary>
        /// The workspaces and logging services come from the service bundle, which is also passed
        /// to the base controller; the other services are injected directly.
        /// </summary>
        public UsersController(IDbContextFactory<Context.WsmContext> contextFactory, IConfigurationService configurationService, IActiveDirectoryService activeDirectoryService, IServiceBundle serviceBundle, IAmazonWorkspaceService amazonWorkspaceService, IResourcesService resourcesService, IAmazonCoreService amazonCoreService, ReportService reportService, IDbContextFactory<Context.WsmContext> dbContextFactory, ITaskService taskService) : base(serviceBundle)
        {

            _configurationService = configurationService;
            _activeDirectoryService = activeDirectoryService;
            _workspacesService = serviceBundle.WorkspacesService;
            _amazonWorkspaceService = amazonWorkspaceService;
            _resourcesService = resourcesService;
            _amazonCoreService = amazonCoreService;
            _loggingService = serviceBundle.LoggingService;
            _dbContextFactory = dbContextFactory;
            _reportService = reportService;
            _taskService = taskService;
        }
        /// <summary>
        /// Builds the domain search page. The domain list merges the current forest's domains with
        /// domains reached through a one-way trust, and users are searched only when both a search
        /// term and a domain are present.
        /// </summary>
        public async Task<IActionResult> Index(DomainSearchViewModel model)

        {


            List<string> otherDomains = await _activeDirectoryService.OneWayTrust();
            // The configuration supplies both the fallback domain and the NetBIOS name used in the
            // user search.
            PortalConfiguration configuration = await _configurationService.GetConfiguration();
            model.Forest = _activeDirectoryService.GetForest();
            model.Domains = await _activeDirectoryService.GetDomains();
            // Trusted domains that also appear in the forest list are removed by the Distinct call
            // below, so each name is listed once.
            if (otherDomains.Any())
            {
                model.Domains.AddRange(otherDomains);
            }
            model.Domains = model.Domains.Distinct().ToList();
            // When no domain is chosen, the configured preferred domain is used. If that value is
            // also empty, no search runs.
            if (string.IsNullOrEmpty(model.Domain))
            {
                model.Domain = configuration.PreferredDomain;
            }
            if (!string.IsNullOrEmpty(model.Search) && !string.IsNullOrEmpty(model.Domain))

            {
                  // Credentials come from the directory account of the chosen domain, but the
                  // NetBIOS name passed on is the portal's configured one, not the chosen
                  // domain's.
                  DirectoryAccount da = _configurationService.GetDirectoryAccount(model.Domain);
                model.Users = _activeDirectoryService.GetUsers(model.Search, configuration.NetBiosName, da);
            }
            else
            {
                // An empty list rather than null is assigned when no search runs.
                model.Users = new List<ActiveDirectoryUser>();
            }

            return View(model);
        }
        public IActionResult ChangePassword()
        {
            return View();
        }
        public async Task<IActionResult> ViewUser(string id, string region, string account)

        {
            await _amazonWorkspaceService.BatchUpdateWorkSpaces(id, region, account);
            await _amazonWorkspaceService.BatchUpdateConnectionStatus(id, region, account);

            List<DirectoryWorkspace> userWorkSpaces = _workspacesService.GetWorkspacesByUsername(id);
            ViewUserViewModel model = new ViewUserViewModel
            {
                SamAccount = id
            };
            try
            {
                PortalConfiguration portalConfiguration = await _configurationService.GetConfiguration();
                var customSettings = await _configurationService.GetCustomSettings();
                var cs = customSettings;
                model.DisableAutoEncrypt = cs.DisableEncryptByDefault;
                // The encryption checkboxes default to on unless the custom setting disables
                // encryption by default. When it is disabled, both flags keep the model's own
                // defaults.
                if (!model.DisableAutoEncrypt)
                {
                    model.EncryptRoot = true;
                    model.EncryptUser = true;
                }
                string domain = id.Substring(0, id.IndexOf("\\"));
                string username = id.Substring(id.LastIndexOf("\\") + 1, id.Length - (id.LastIndexOf("\\") + 1));
                // This first context binds as the process identity. In a forest setup it is
                // replaced by one that binds with the stored directory account for that NetBIOS
                // domain.
                PrincipalContext context = new PrincipalContext(ContextType.Domain, domain);

                model.Domain = domain;
                model.Username = id.Substring(id.LastIndexOf("\\") + 1, id.Length - (id.LastIndexOf("\\") + 1));
                if (portalConfiguration.Forest)
                {
                    DirectoryAccount da = await _configurationService.GetDirectoryAccountByNetbios(domain);
                    context = new PrincipalContext(ContextType.Domain, da.Domain, da.Account, da.PasswordDecrypted);
                }

                // A user that is not found comes back as null, and reading its properties then
                // throws into the catch below.
                UserPrincipal up = UserPrincipal.FindByIdentity(context, username);
                string upn = up.UserPrincipalName;
                model.Email = up.EmailAddress;
                model.IsAppStream = portalConfiguration.AppStream;
                model.IsWorkSpaces = portalConfiguration.WorkSpaces;

                model.MyWorkSpaces = userWorkSpaces;
                model.DisplayName = up.DisplayName;
                if (portalConfiguration.AutoProvision)
                {
                    model.AutoProvision = true;
                    model.AutoProvisionProfiles = await _configurationService.GetAutoProvisionProfiles();
                }
                // Region precedence, from lowest to highest, is the eu-west-1 fallback, then the
                // configured region, then either the region argument or, when that is empty, the
                // region of the user's first workspace. Example: with config region us-east-1, no
                // argument and a first workspace in ap-southeast-2, the result is ap-southeast-2.
                string currentRegion = "eu-west-1";
                string account1 = "";


                if (!string.IsNullOrEmpty(portalConfiguration.Region))
                {
                    currentRegion = portalConfiguration.Region;
                }
                if (string.IsNullOrEmpty(region))

                {
                    if (userWorkSpaces.Any())
                    {
                        currentRegion = userWorkSpaces.FirstOrDefault().Region;

                    }
                }
                else
                {
                    currentRegion = region;
                }
                // The account is chosen more simply: empty, then the configured account, then the
                // account argument if one is given. The user's workspaces are not consulted here.
                if (!string.IsNullOrEmpty(portalConfiguration.AccountId))

                {
                    account1 = portalConfiguration.AccountId;
                }
                if (!string.IsNullOrEmpty(account))
                {
                    account1 = account;
                }
                model.RegionId = currentRegion;
                model.AccountId = account1;
                // Only these two running modes are offered by the forms of this controller.
                List<RunningMode> runningModes = new List<RunningMode>
                {
                    RunningMode.ALWAYS_ON,
                    RunningMode.AUTO_STOP
                };
                model.RunningMode = runningModes;
                model.Bundles = await _resourcesService.GetBundles(account1, currentRegion);
                List<Bundle> dbBundles = new List<Bundle>();
                // When AWS bundle filtering is on, bundles from the filtered list are appended to
                // the account's bundles. An empty filter string is passed here, where the other
                // actions pass the configured region.
                if (portalConfiguration.AwsBundles)
                {
                    dbBundles = await _resourcesService.GetFilteredBundles(string.Empty);
                    foreach (var b in dbBundles)
                    {

                        model.Bundles.Add(b);
                    }
                }
                // Directories are looked up for the resolved region and account, so overriding
                // either argument changes the directory list.
                model.Directories = await _resourcesService.GetDirectories(currentRegion, account1);
                model.Accounts = await _amazonCoreService.GetAccounts();
                model.Regions = await _resourcesService.GetRegions();
            }
            catch (Exception ex)
            {
                // Any failure inside the try block is logged with high severity, and the Error
                // partial is returned instead of the user panel.
                _loggingService.CreateLog(ex.Message, "UsersController", "ViewUser", LoggingSeverity.High, ex);
                return PartialView("Error");
            }
            return PartialView(model);
        }
        /// <summary>
        /// Renders the new-user form with account, region, bundle and directory choices for the
        /// configured account and region. Auto-provision profiles are added only when that feature
        /// is on.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> AddUser()
        {
            AddUserViewModel model = new AddUserViewModel
            {
                ComputeType = new List<Compute>
                {
                    Compute.VALUE_TYPE,
                    Compute.STANDARD,
                    Compute.PERFORMANCE,
                    Compute.POWER,
                    Compute.GRAPHICS
                },
                RunningMode = new List<RunningMode>
                {
                    RunningMode.ALWAYS_ON,
                    RunningMode.AUTO_STOP
                }
            };
            PortalConfiguration portalConfiguration = await _configurationService.GetConfiguration();
            List<Region> regions = await _resourcesService.GetRegions();
            model.AutoProvision = portalConfiguration.AutoProvision;
            model.FilteredBundles = portalConfiguration.AwsBundles;
            model.Accounts = await _amazonCoreService.GetAccounts();
            model.Bundles = await _resourcesService.GetNonAmazonBundles(portalConfiguration.AccountId, portalConfiguration.Region);
            model.Regions = regions.Select(x => x.SystemName).ToList();
            model.Directorys = await _resourcesService.GetDirectories(portalConfiguration.Region, portalConfiguration.AccountId);
            model.AccountId = portalConfiguration.AccountId;
            model.RegionId = portalConfiguration.Region;
            if (portalConfiguration.AutoProvision)
            {
                model.Profiles = await _configurationService.GetAutoProvisionProfiles();

            }
            // With bundle filtering on, the filtered bundle list replaces the non-Amazon bundles
            // loaded above rather than extending them.
            if (portalConfiguration.AwsBundles)
            {
                model.Bundles = await _resourcesService.GetFilteredBundles(portalConfiguration.Region);
            }
            return PartialView(model);
        }
        /// <summary>
        /// Creates the AD account and then a workspace for it. Each step adds model errors when it
        /// fails. The workspace step runs only if the account step left ModelState valid, and the
        /// JSON success reply is sent only when both steps succeed. Every other path rebuilds the
        /// option lists and re-renders the form with its errors.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AddUser(AddUserViewModel model)
        {
            PortalConfiguration portalConfiguration = await _configurationService.GetConfiguration();
            List<Region> regions = await _resourcesService.GetRegions();
            
            if (ModelState.IsValid)
            {
                // An empty region means an auto-provision profile was chosen, so region, account
                // and directory are taken from that profile. ProfileId must therefore name an
                // existing profile row.
                if (string.IsNullOrEmpty(model.RegionId))
                {
                    using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
                    {
                        var profile = db.AutoProvision.Find(model.ProfileId);

                        model.RegionId= profile.Region;
                        model.AccountId = profile.AccountId;
                        model.DirectoryId= profile.DirectoryId;
                    }
                }
                try
                {
                    var ou = "";
                    bool isForest = false;
                    DirectoryAccount da = new DirectoryAccount();
                    using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
                    {
                        ou = portalConfiguration.DefaultUserOU;
                        isForest = portalConfiguration.Forest;
                        // This directory account supplies the credentials and default OU when the
                        // portal runs in forest mode.
                        da = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId== model.DirectoryId);

                    }
                    // Forest setups bind to the directory account's NetBIOS domain and default OU
                    // with that account's credentials.
                    if (isForest)

                    {
                        PrincipalContext context = new PrincipalContext(ContextType.Domain, da.NetBios, da.DefaultOu, da.Account, da.PasswordDecrypted);
                        // The constructor sets the sAMAccountName and the initial password and
                        // creates the account enabled. The UPN is then set to the bare username as
                        // entered.
                        UserPrincipal user = new UserPrincipal(context, model.UserName, model.Password, true);
                        user.UserPrincipalName = model.UserName;
                        user.Name = model.FirstName + " " + model.LastName;
                        user.GivenName = model.FirstName;
                        user.Surname = model.LastName;
                        user.DisplayName = model.FirstName + " " + model.LastName;
                        user.EmailAddress = model.Email;

                        user.VoiceTelephoneNumber = model.Telephone ?? string.Empty;


                        // Save creates the account in the directory. If it throws, the audit is
                        // skipped and the outer catch records a model error, which blocks the
                        // workspace step.
                        user.Save();
                        // Blocks the request thread for five seconds before the new account is
                        // looked up again through the extended principal type.
                        System.Threading.Thread.Sleep(5000);
                        AddAudit("Create User", "", model.UserName);
                        // The job title is set by a second save on a reloaded object. If that
                        // fails, the failure is audited and written to file but adds no model
                        // error, so workspace creation still goes ahead.
                        try
                        {
                            UserPrincipalEx user2 = UserPrincipalEx.FindByIdentity(context, model.UserName);
                            if (!string.IsNullOrEmpty(model.JobTitle))
                            {
                                user2.Title = model.JobTitle;

                            }
                            user2.Save();

                        }
                        catch (Exception ex)
                        {
                            // The exception text becomes part of the audit action, so a failed
                            // attribute update remains visible against the new username.
                            AddAudit("Create User Failed - " + ex.Message, "", model.UserName);
                            _amazonCoreService.WriteToFile("AC 7911 Error with Creating User  " + ex.Message);
                        }
                    }
                    else
                    {
                        // Without a forest, the account is created in the process's own domain
                        // under the portal's default user OU, using the portal's AD credentials.
                        PrincipalContext context = new PrincipalContext(ContextType.Domain, System.Environment.UserDomainName, ou, portalConfiguration.ADUser, portalConfiguration.ADPwdDecrypted);
                        UserPrincipal user = new UserPrincipal(context, model.UserName, model.Password, true);
                        user.UserPrincipalName = model.UserName;
                        user.Name = model.FirstName + " " + model.LastName;
                        user.GivenName = model.FirstName;
                        user.Surname = model.LastName;
                        user.DisplayName = model.FirstName + " " + model.LastName;
                        user.EmailAddress = model.Email;

                        user.VoiceTelephoneNumber = model.Telephone ?? string.Empty;


                        user.Save();
                        System.Threading.Thread.Sleep(5000);
                        
                        AddAudit("Create User", "", model.UserName);
                        try
                        {
                            var user2 = UserPrincipalEx.FindByIdentity(context, model.UserName);
                            if (!string.IsNullOrEmpty(model.JobTitle))
                            {
                                user2.Title = model.JobTitle;

                            }
                            user2.Save();
                        }
                        catch (Exception ex)
                        {
                            AddAudit("Create User Failed - " + ex.Message, ""  , model.UserName);
                            _amazonCoreService.WriteToFile("Error with Creating User  " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error text is stored on the model and also added to ModelState, which
                    // makes the validity check below fail.
                    model.Error= ex.Message;
                    this.ModelState.AddModelError(string.Empty, ex.Message);
                    _amazonCoreService.WriteToFile("Error Adding User " + model.UserName + ex.Message);
                }
                if (ModelState.IsValid)
                {
                    try
                    {
                        // Auto-provisioned creation is handed to the workspace service. It is
                        // skipped when a workspace row already exists for this username, profile
                        // directory and profile account, so an existing recorded workspace
                        // prevents another request.
                        if (model.AutoProvision)
                        {
                            using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
                            {
                                var pp = db.AutoProvision.Find(model.ProfileId);
                                var hasWorkspace = db.DirectoryWorkspaces.Where(x => x.Username == model.UserName && x.DirectoryId == pp.DirectoryId && x.Account == pp.AccountId).Any();
                                if (!hasWorkspace)
                                {
                                    await _amazonWorkspaceService.AutoProvisionWorkSpace(model.UserName, pp.DirectoryId, pp.BundleId, pp.Mode, pp.EncryptRoot, pp.EncryptUser, pp.Id, db);

                                }
                            }
                        }
                        else
                        {
                            // The manual path builds its own client for the chosen region using
                            // the SDK's default credential resolution. It does not use the
                            // per-account client that CreateWorkspaceFromBundle obtains.
                            AmazonWorkSpacesClient wsmClient = new AmazonWorkSpacesClient(Amazon.RegionEndpoint.GetBySystemName(model.RegionId));

                            var workspacesRequest = new List<WorkspaceRequest>();
                            WorkspaceProperties properties = new WorkspaceProperties
                            {
                                ComputeTypeName = (Amazon.WorkSpaces.Compute)model.Type,
                                RunningMode = (Amazon.WorkSpaces.RunningMode)model.Mode

                            };
                            // Either encryption flag switches to a request that names the
                            // AWS-managed WorkSpaces key alias. Each volume's flag is still passed
                            // on its own, so one volume can stay unencrypted.
                            if (model.EncryptRoot || model.EncryptUser)
                            {
                                workspacesRequest.Add(new WorkspaceRequest()
                                {
                                    BundleId = model.BundleId,
                                    DirectoryId = model.DirectoryId,
                                    UserName = model.UserName,
                                    WorkspaceProperties = properties,
                                    VolumeEncryptionKey = "alias/aws/workspaces",
                                    RootVolumeEncryptionEnabled = model.EncryptRoot,
                                    UserVolumeEncryptionEnabled = model.EncryptUser

                                });
                            }
                            else
                            {
                                workspacesRequest.Add(new WorkspaceRequest()
                                {
                                    BundleId = model.BundleId,
                                    DirectoryId = model.DirectoryId,
                                    UserName = model.UserName,
                                    WorkspaceProperties = properties

                                });
                            }
                            var response = new CreateWorkspacesRequest();
                            response.Workspaces = workspacesRequest;
                            var workspaceResult = await wsmClient.CreateWorkspacesAsync(response);
                            var result = workspaceResult;
                            string lastError = "";
                            // Only one request is sent, so at most one failure comes back, and its
                            // message becomes the model error.
                            if (result.FailedRequests.Count >= 1)
                            {
                                var err = result.FailedRequests.FirstOrDefault();
                                lastError = err.ErrorMessage;
                                this.ModelState.AddModelError(string.Empty, lastError);
                            }
                            else
                            {
                                // On success, the audit records the workspace id of the first
                                // pending request.
                                AddAudit("Create WorkSpace", result.PendingRequests.FirstOrDefault().WorkspaceId, model.UserName);
                            }
                        }
                        // A failure above leaves ModelState invalid, so execution falls through
                        // and rebuilds the form.
                        if (ModelState.IsValid)
                        {
                            return Json(new { Valid = true });
                        }
                    }
                    catch (Exception ex)
                    {
                        this.ModelState.AddModelError(string.Empty, ex.Message);
                    }
                }
            }

            // The option lists are rebuilt here for re-rendering. Unlike the GET, AccountId and
            // RegionId keep their submitted values.
            model.ComputeType = new List<Compute>
                {
                    Compute.VALUE_TYPE,
                    Compute.STANDARD,
                    Compute.PERFORMANCE,
                    Compute.POWER,
                    Compute.GRAPHICS
                };
            model.RunningMode = new List<RunningMode>
                {
                    RunningMode.ALWAYS_ON,
                    RunningMode.AUTO_STOP
                };
            model.AutoProvision = portalConfiguration.AutoProvision;
            model.FilteredBundles = portalConfiguration.AwsBundles;
            model.Accounts = await _amazonCoreService.GetAccounts();
            model.Bundles = await _resourcesService.GetNonAmazonBundles(portalConfiguration.AccountId, portalConfiguration.Region);
            model.Regions = regions.Select(x => x.SystemName).ToList();
            model.Directorys = await _resourcesService.GetDirectories(portalConfiguration.Region, portalConfiguration.AccountId);
            if (portalConfiguration.AutoProvision)
            {
                model.Profiles = await _configurationService.GetAutoProvisionProfiles();

            }
            if (portalConfiguration.AwsBundles)
            {
                model.Bundles = await _resourcesService.GetFilteredBundles(portalConfiguration.Region);
            }
            return PartialView(model);
        }

        /// <summary>
        /// Returns the directories for an account and region as JSON. Any exception yields an empty
        /// JSON array instead of an error status.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetDirectoriesForAccount(string accountId, string regionId)
        {
            List<Models.Directory> response = new List<Models.Directory>();
            try
            {
                response = await _resourcesService.GetDirectories(regionId, accountId);
                return Json(response);
            }
            catch
            {
                return Json(response);
            }



        }
        /// <summary>
        /// Renders the workspace form for an existing user. id is stored as the username the POST
        /// acts on.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> CreateWorkspace(string id)
        {

            CreateWorkspaceViewModel model = new CreateWorkspaceViewModel

            {
                ComputeType = new List<Compute>
                {
                    Compute.VALUE_TYPE,
                    Compute.STANDARD,
                    Compute.PERFORMANCE,
                    Compute.POWER,
                    Compute.GRAPHICS
                },
                RunningMode = new List<RunningMode>
                {
                    RunningMode.ALWAYS_ON,
                    RunningMode.AUTO_STOP
                }
            };
            PortalConfiguration portalConfiguration = await _configurationService.GetConfiguration();
            List<Region> regions = await _resourcesService.GetRegions();

            model.UserName = id;
            model.AutoProvision = portalConfiguration.AutoProvision;
            model.FilteredBundles = portalConfiguration.AwsBundles;
            model.Accounts = await _amazonCoreService.GetAccounts();
            model.Bundles = await _resourcesService.GetNonAmazonBundles(portalConfiguration.AccountId, portalConfiguration.Region);
            model.Regions = regions.Select(x => x.SystemName).ToList();
            model.Directorys = await _resourcesService.GetDirectories(portalConfiguration.Region, portalConfiguration.AccountId);
            model.AccountId = portalConfiguration.AccountId;
            model.RegionId = portalConfiguration.Region;
            if (portalConfiguration.AutoProvision)
            {
                model.Profiles = await _configurationService.GetAutoProvisionProfiles();

            }
            if (portalConfiguration.AwsBundles)
            {
                model.Bundles = await _resourcesService.GetFilteredBundles(portalConfiguration.Region);
            }
            return PartialView(model);
        }

        /// <summary>
        /// Creates a workspace for an existing user. The option lists are rebuilt first, and
        /// AccountId and RegionId are reset to the configured values, overwriting any posted
        /// values. The region actually used comes from the directory row inside
        /// CreateWorkspaceFromBundle.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CreateWorkspace(CreateWorkspaceViewModel model)
        {
            string lastError = "";
            
            model.ComputeType = new List<Compute>
                {
                    Compute.VALUE_TYPE,
                    Compute.STANDARD,
                    Compute.PERFORMANCE,
                    Compute.POWER,
                    Compute.GRAPHICS
                };
            model.RunningMode = new List<RunningMode>
                {
                    RunningMode.ALWAYS_ON,
                    RunningMode.AUTO_STOP
                };
            PortalConfiguration portalConfiguration = await _configurationService.GetConfiguration();
            List<Region> regions = await _resourcesService.GetRegions();
            model.AutoProvision = portalConfiguration.AutoProvision;
            model.FilteredBundles = portalConfiguration.AwsBundles;
            model.Accounts = await _amazonCoreService.GetAccounts();
            model.Bundles = await _resourcesService.GetNonAmazonBundles(portalConfiguration.AccountId, portalConfiguration.Region);
            model.Regions = regions.Select(x => x.SystemName).ToList();
            model.Directorys = await _resourcesService.GetDirectories(portalConfiguration.Region, portalConfiguration.AccountId);
            model.AccountId = portalConfiguration.AccountId;
            model.RegionId = portalConfiguration.Region;

            if (portalConfiguration.AutoProvision)
            {
                model.Profiles = await _configurationService.GetAutoProvisionProfiles();

            }
            if (portalConfiguration.AwsBundles)
            {
                model.Bundles = await _resourcesService.GetFilteredBundles(portalConfiguration.Region);
            }
            try
            {
                using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
                {
                    var pc = db.PortalConfiguration.FirstOrDefault();
                    
                    // A chosen profile overrides the form's bundle, running mode, encryption flags
                    // and directory.
                    if (model.ProfileId.HasValue)
                    {
                        var profile = db.AutoProvision.Find(model.ProfileId.Value);

                        model.BundleId = profile.BundleId;
                        model.Mode = profile.Mode;
                        model.EncryptRoot = profile.EncryptRoot;
                        model.EncryptUser = profile.EncryptUser;
                        model.DirectoryId = profile.DirectoryId;
                    }
                    
                    // The notification email defaults to the signed-in identity name. It is
                    // replaced by the target user's AD email when that user is found in the
                    // directory's domain and has an email.
                    model.Email = User.Identity.Name;
                    ADUser au = FindUserbyUsername(model.UserName, model.DirectoryId);
                    if (au != null)
                    {
                        if (!string.IsNullOrEmpty(au.Email))
                        {
                            model.Email = au.Email;
                        }
                    }

                }

                var result = await CreateWorkspaceFromBundle(model.UserName, model.DirectoryId, model.BundleId, model.Mode, model.Email, model.EncryptRoot, model.EncryptUser, model.ProfileId);
                lastError = result;
                // An empty string from the helper means success; any other text is the failure
                // message shown on the form.
                if (lastError.Length >= 1)
                {
                    this.ModelState.AddModelError("", lastError);
                    return PartialView(model);
                }
                else
                {
                    return Json(new { Valid = true });
                }
            }
            catch (Exception ex)
            {
                this.ModelState.AddModelError("", ex.Message);
            }
            return PartialView(model);
            }
        /// <summary>
        /// Sends a single CreateWorkspaces request and returns the API's failure message, or an
        /// empty string on success. samaccount may carry a DOMAIN\ prefix, which is stripped for
        /// the API but kept for the audit, task and workspace rows. The directory row supplies the
        /// account and region that pick the client, so directoryid must exist in Directories. On
        /// success, a PortalTask at step 4 and a PENDING DirectoryWorkspace row are saved and the
        /// creation is reported.
        /// </summary>
        public async Task<string> CreateWorkspaceFromBundle(string samaccount, string directoryid, string bundleid, string mode, string email, bool root, bool user, int? SelectedProfile)
        {
            
            string username = samaccount.Substring(samaccount.LastIndexOf("\\") + 1);
            Models.Directory dirRegion = new Models.Directory();

     
            List<Tag> tags = new List<Tag>();

            

            using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
            {
                dirRegion = db.Directories.FirstOrDefault(x => x.DirectoryId == directoryid);

                // The profile's tags are copied onto the request. Two placeholder values are
                // replaced with today's date: the first in the server culture's short date format,
                // the second as a two-digit day, abbreviated month name and four-digit year joined
                // by hyphens.
                if (SelectedProfile != null)
                {
                    var thisprofiletags = db.AutoProvisionTags.Where(x => x.ProfileId == SelectedProfile).ToList();
                    if (thisprofiletags.Count > 0)
                    {
                        foreach (var t in thisprofiletags)
                        {
                            var tag = new Tag
                            {
                                Key = t.TagName,
                                Value = t.TagValue

                            };
                            if (t.TagValue == "{{date}}")
                            {
                                tag.Value = DateTime.Today.ToShortDateString();
                            }
                            if (t.TagValue == "{{DD-MMM-YYYY}}")
                            {
                                string dp = DateTime.Today.ToString("dd-MMM-yyyy");
                                tag.Value = dp;
                            }
                            tags.Add(tag);
                        }
                    }
                }
            }

            AmazonWorkSpacesClient client = await _amazonWorkspaceService.GetWorkSpaceClient(dirRegion.AccountId, dirRegion.DirectoryRegion);
            var runningMode2 = new WorkspaceProperties()
            {
                RunningMode = mode
            };
            var workspacesRequest = new List<WorkspaceRequest>();
            // The non-short-circuit OR gives the same result as || here, because both operands are
            // plain booleans.
            if (root | user)
            {
                string keyid = "alias/aws/workspaces";
                // The key defaults to the AWS-managed alias. When custom KMS keys are enabled and
                // this directory's account has a non-empty key, that key is used instead.
                // CustomSettings must have a row, and with custom keys on, a DirectoryAccounts row
                // must exist for the directory.
                using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
                {
                    var cs = db.CustomSettings.FirstOrDefault();
                    var customkms = cs.CustomKMSKey;
                    if (customkms)
                    {
                        var d = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryid).KMSKey;
                        if (!string.IsNullOrEmpty(d))
                        {
                            keyid = d;
                        }
                    }
                }
                    var r = new WorkspaceRequest()
                {
                    BundleId = bundleid,
                    DirectoryId = directoryid,
                    UserName = username,
                    WorkspaceProperties = runningMode2,
                    RootVolumeEncryptionEnabled = root,
                    UserVolumeEncryptionEnabled = user,
                    VolumeEncryptionKey = keyid

                };
                // Tags are attached only when the profile supplied some; otherwise the request's
                // tag list is left unset.
                if (tags.Count > 0)
                {
                    r.Tags = tags;
                }

                
                workspacesRequest.Add(r);
            }
            else
            {
                var r = new WorkspaceRequest()
                {
                    BundleId = bundleid,
                    DirectoryId = directoryid,
                    UserName = username,
                    WorkspaceProperties = runningMode2
                };
                if (tags.Count > 0)
                {
                    r.Tags = tags;
                }
                workspacesRequest.Add(r);
            }
            var response = new CreateWorkspacesRequest();
            response.Workspaces = workspacesRequest;
            var workspaceResult = await client.CreateWorkspacesAsync(response);
            var result = workspaceResult;
            string workspaceid = "";
            // With one request sent, a pending entry carries the new workspace id that the audit,
            // the task and the local row all use. The id stays empty when nothing is pending.
            if (result.PendingRequests.Any())
            {
                AddAudit("Create WorkSpace ", result.PendingRequests.FirstOrDefault().WorkspaceId, samaccount);
                workspaceid = result.PendingRequests.FirstOrDefault().WorkspaceId;
            }
            string failureReason = "";
            // A failure is audited and its message is returned at once, so no task or local
            // workspace row is written.
            if (result.FailedRequests.Count >= 1)
            {
                var err = result.FailedRequests.FirstOrDefault();
                failureReason = err.ErrorMessage;
                AddAudit("Create WorkSpace Failed " + failureReason, "", samaccount);
                using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
                {
                    var user2 = FindUserbyUsername(samaccount, directoryid);
                }
                return failureReason;
            }
            else
            {
                using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
                {
                    
                    var user2 = FindUserbyUsername(samaccount, directoryid);

                    // The signed-in identity name fills both the initiator and the initiator email
                    // fields of the task.
                    var whoAmI = User.Identity.Name;

                    // Step 4 with WorkSpaceCreated set records a task that starts after account
                    // creation. Tasks from the copy flow start at step 0 instead.
                    PortalTask pt = new PortalTask()
                    {
                        UpdateTime = DateTime.Now,
                        Step = 4,
                        UserName = samaccount,
                        DirectoryId = directoryid,

                        RunningMode = mode,
                        BundleId = bundleid,
                        CopyUser = false,
                        UserCreated = false,
                        CreateUser = false,
                        CreateWorkpace = true,

                        WorkSpaceCreated = true,

                        Completed = false,
                        EmailSent = false,
                        Email = email,

                        Surname = user2?.LastName,
                        FirstName = user2?.FirstName,
                        Initiator = User.Identity.Name,

                        InitiatorEmail = whoAmI,
                        workspaceid = workspaceid,
                        Account = dirRegion.AccountId


                    };
                    // The task is saved on its own before the workspace row is added, so each
                    // SaveChanges call commits one entity.
                    db.PortalTasks.Add(pt);
                    db.SaveChanges();



                    // A local row is written at once with state PENDING and placeholder computer
                    // name, IP and registration code. Lookups by username, directory and account,
                    // such as the auto-provision check in AddUser, therefore find it right away.
                    DirectoryWorkspace wsi = new DirectoryWorkspace()
                    {
                        DirectoryId = directoryid,
                        Username = samaccount,
                        RunningMode = mode,
                        BundleId = bundleid,
                        State = "PENDING",
                        WorkSpId = workspaceid,

                        Updatetime = DateTime.Now,
                        LastConnect = DateTime.Now,
                        ComputerName = "UNAVAILABLE",
                        ComputeTypeName = "",
                        IpAddress = "",
                        Region = dirRegion.DirectoryRegion,
                        RegCode = "",
                        Account = dirRegion.AccountId,
                        CreateDate = DateTime.Now,
                        Email = email

                    };
                    db.DirectoryWorkspaces.Add(wsi);
                    db.SaveChanges();
                    _reportService.LogCreation(workspaceid,samaccount);

                }
            }
            return failureReason;

        }
        /// <summary>
        /// Looks up a user in the directory behind directoryid and maps it to an ADUser, or returns
        /// null when there is no match. Forest setups bind with that directory's DirectoryAccounts
        /// row, which must exist; otherwise the portal's NetBIOS name and AD credentials are used.
        /// Only the part after the last backslash is searched, and the returned UserName is rebuilt
        /// as netbios\sAMAccountName.
        /// </summary>
        private ADUser FindUserbyUsername(string searchQuery, string directoryid)
        {

            using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
            {
                // The first PortalConfiguration row is treated as the only configuration.
                var pc = db.PortalConfiguration.FirstOrDefault();
                string netbios="";
                string password="";
                string account="";
                if (pc.Forest)
                {
                    DirectoryAccount da = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryid);
                    account = da.Account;
                    password = da.PasswordDecrypted;
                    netbios = da.NetBios;
                }
                else
                {
                    netbios = pc.NetBiosName;
                    account = pc.ADUser;
                    password = pc.ADPwdDecrypted;
                }


                string search = searchQuery.Substring(searchQuery.LastIndexOf("\\") + 1);
                PrincipalContext context = new PrincipalContext(ContextType.Domain, netbios, account, password);
                UserPrincipal user = UserPrincipal.FindByIdentity(context, search);
                if (user == null)
                {
                    return null;
                }
                ADUser myUser = new ADUser()
                {
                    UserName = netbios + "\\" + user.SamAccountName,
                    DisplayName = user.DisplayName,
                    FirstName = user.GivenName,
                    LastName = user.Surname,
                    Email = user.EmailAddress
                };
                return myUser;
            }
        }
        /// <summary>
        /// Prepares the copy form for a source user's workspace. DirectoryWorkspaceId is set only
        /// when a local workspace row matches the directory and source username. Otherwise it stays
        /// 0, which tells the POST there is no source workspace whose tags could be copied.
        /// </summary>
        public ActionResult CopyWorkSpace(string userToCopy, string bundleId, string directoryId, string account)
        {
            List<RunningMode> runningModes = new List<RunningMode>
                {
                    RunningMode.ALWAYS_ON,
                    RunningMode.AUTO_STOP
                };
            var model = new AddUserViewModel
            {

                OriginalSamAccount = userToCopy,
                BundleId = bundleId,
                DirectoryId = directoryId,
                RunningMode = runningModes,
                AccountId = account


            };
            using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
            {
                DirectoryWorkspace wsp = db.DirectoryWorkspaces.Where(x => x.DirectoryId == directoryId && x.Username == userToCopy).FirstOrDefault();
                if (wsp != null)
                {
                    model.DirectoryWorkspaceId = wsp.DirectoryWorkspaceId;
                }
            }


            return PartialView(model);

        }
        /// <summary>
        /// Creates a new AD account modelled on an existing one and saves a PortalTask carrying the
        /// bundle, directory and encryption choices. The new account goes into the source account's
        /// OU with a random password, joins the source's groups and takes its company and
        /// department. The source workspace's tags are stored as TaskTags against the task. An
        /// exception before the JSON success reply re-renders the form with its message.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CopyWorkSpace(AddUserViewModel model)
        {

            if (!this.ModelState.IsValid)
            {
                List<RunningMode> runningModes = new List<RunningMode>
                {
                    RunningMode.ALWAYS_ON,
                    RunningMode.AUTO_STOP
                };
                model.RunningMode = runningModes;
                return View(model);
            }

            List<RunningMode> runningModes2 = new List<RunningMode>();
            int result = -1;
            int thistask = -1;
            string domainaccount = "";
            string domainaccountpwd = "";
            string domain = "";
            try
            {
                // This default context is replaced once credentials are resolved. It is used
                // further only if canCopy becomes true, which needs one of the two branches below
                // to succeed.
                PrincipalContext context = new PrincipalContext(ContextType.Domain);
                bool canCopy = false;
                using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
                {
                    var pc = db.PortalConfiguration.FirstOrDefault();

                    if (pc.Forest)
                    {
                        try
                        {
                            DirectoryAccount da = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == model.DirectoryId);
                            AWSAccount aa = db.AWSAccounts.FirstOrDefault(x => x.AccountId == model.AccountId);
                            // In a forest setup, the AWS account must be marked as AD-integrated.
                            // A missing directory or AWS account row throws, is audited, and
                            // leaves canCopy false.
                            if (aa.ADIntegrated)
                            {
                                context = new PrincipalContext(ContextType.Domain, da.NetBios, da.Account, da.PasswordDecrypted);
                                canCopy = true;
                                domainaccount = da.Account;
                                domainaccountpwd = da.PasswordDecrypted;
                                domain = da.NetBios;
                            }

                        }
                        catch
                        {
                            AddAudit("Unable to copy user ", model.OriginalSamAccount, model.UserName);
                            
                        }

                    }
                    else
                    {

                        try
                        {
                            // Without a forest, copying requires configured AD credentials.
                            if (!string.IsNullOrEmpty(pc.ADUser))
                            {
                                context = new PrincipalContext(ContextType.Domain, pc.NetBiosName, pc.ADUser, pc.ADPwdDecrypted);
                                canCopy = true;
                                domainaccount = pc.ADUser;
                                domainaccountpwd = pc.ADPwdDecrypted;
                                domain = pc.NetBiosName;
                            }
                        }
                        catch
                        {
                            
                            AddAudit("Unable to copy user ", model.OriginalSamAccount, model.UserName);
                        }
                    }
                }

                if (canCopy)
                {






                    // An existing account named domain\new username stops the copy before anything
                    // is written.
                    string name = domain + "\\" + model.UserName;
                    UserPrincipal newuser = UserPrincipal.FindByIdentity(context, name);
                    if (newuser != null)
                    {
                        this.ModelState.AddModelError(string.Empty, "Username Already In Use");
                        runningModes2.Add(RunningMode.ALWAYS_ON);
                        runningModes2.Add(RunningMode.AUTO_STOP);
                        model.RunningMode = runningModes2;
                        return View(model);
                    }
                    string modelDescription = model.OriginalSamAccount;
                    // The source is looked up by the OriginalSamAccount value as submitted. If it
                    // is not found, the copy stops before any task or account is created.
                    UserPrincipal srcDetails = UserPrincipal.FindByIdentity(context, modelDescription);
                    if (srcDetails == null)
                    {
                        this.ModelState.AddModelError(string.Empty, "Source Account does not exist");
                        runningModes2.Add(RunningMode.ALWAYS_ON);
                        runningModes2.Add(RunningMode.AUTO_STOP);
                        model.RunningMode = runningModes2;
                        return View(model);
                    }
                    DirectoryEntry entry;
                    entry = srcDetails.GetUnderlyingObject() as DirectoryEntry;
                    string olddomain = srcDetails.DistinguishedName;
                    string username = srcDetails.SamAccountName;
                    // The OU is the source's distinguished name with its first component removed.
                    // Example: CN=Src User,OU=Staff,DC=ex,DC=com with entry name CN=Src User gives
                    // OU=Staff,DC=ex,DC=com.
                    string ou = olddomain.Replace(entry.Name + ",", "");

                    // The generated password is set on the new account and also stored on the
                    // task.
                    string passwordnew = RandomPassword(12);
                    // The target context reuses the first context's server name, with the source
                    // OU as the container and the same credentials.
                    PrincipalContext target = new PrincipalContext(ContextType.Domain, context.Name, ou, domainaccount, domainaccountpwd);
                    UserPrincipal targetpr = new UserPrincipal(target, model.UserName, passwordnew, true);
                    targetpr.UserPrincipalName = model.UserName;
                    targetpr.Name = model.FirstName + " " + model.LastName;
                    targetpr.GivenName = (model.FirstName ?? string.Empty);
                    targetpr.Surname = (model.LastName ?? string.Empty);
                    targetpr.DisplayName = model.FirstName + " " + model.LastName;
                    targetpr.EmailAddress = (model.Email ?? string.Empty);

                    targetpr.HomeDrive = (srcDetails.HomeDrive ?? null);
                    targetpr.VoiceTelephoneNumber = (model.Telephone ?? null);
                    targetpr.SamAccountName = model.UserName;
                    targetpr.Enabled = true;
                    UserPrincipal newUser = targetpr;
                    // The initiator is found by treating the signed-in identity name as an email
                    // address. Its display name and email fill the task's initiator fields.
                    UserPrincipal us = _activeDirectoryService.FindByEmail(context, User.Identity.Name);
                    PortalTask task = new PortalTask()
                    {
                        UserName = model.UserName,
                        CopyUser = true,
                        UserToCopy = model.OriginalSamAccount,
                        FirstName = model.FirstName,
                        Surname = model.LastName,
                        Email = model.Email,
                        DirectoryId = model.DirectoryId,
                        BundleId = model.BundleId,
                        RunningMode = model.Mode,
                        EncryptRoot = model.EncryptRoot,
                        EncryptUser = model.EncryptUser,
                        Step = 0,
                        UserCreated = false,
                        WorkSpaceCreated = false,
                        EmailSent = false,
                        Completed = false,
                        Initiator = us.DisplayName,
                        InitiatorEmail = us.EmailAddress,
                        Password = passwordnew,
                        CreateUser = true,
                        CreateWorkpace = true,

                        UpdateTime = DateTime.Now,
                        JobTitle = model.JobTitle,
                        Department = srcDetails.GetProperty("department") ?? string.Empty,
                        Company = srcDetails.GetProperty("company") ?? string.Empty,
                        Account = model.AccountId

                    };
                    // The task is saved before the account, so its Id exists for the tag rows and
                    // for UpdateTask.
                    task = await _taskService.Add(task);
                    thistask = task.Id;
                    AddAudit("Copy User " + model.OriginalSamAccount, "", model.UserName);
                    // Tags are read from the source workspace through a client for that
                    // workspace's account and region, then stored as TaskTags keyed to the new
                    // task.
                    if (model.DirectoryWorkspaceId != 0)
                    {
                        using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
                        {
                            var srcws = db.DirectoryWorkspaces.Find(model.DirectoryWorkspaceId);
                            AmazonWorkSpacesClient wsmClient = await _amazonWorkspaceService.GetWorkSpaceClient(srcws.Account, srcws.Region);
                            DescribeTagsResponse wsp = await _workspacesService.GetTags(srcws.WorkSpId, wsmClient);
                            if (wsp.TagList.Count > 0)
                            {
                                List<TaskTag> tags = new List<TaskTag>();
                                foreach(var tag in wsp.TagList)
                                {
                                    TaskTag t = new TaskTag()
                                    {
                                        TaskId = thistask,
                                        TagName = tag.Key,
                                        TagValue = tag.Value
                                    };
                                    tags.Add(t);
                                }
                                // All copied tags are added in one batch and committed with a
                                // single save.
                                db.TaskTags.AddRange(tags);
                                db.SaveChanges();
                            }

                        }
                    }




                    result = 1;
                    
                    // Save creates the account, and UpdateTask then moves the task to step 3 if
                    // the account can be found. Exceptions from either call are caught and
                    // ignored, so the flow goes on to copy groups.
                    try
                    {
                        newUser.Save();
                        result = UpdateTask(thistask, context, domain);
                    }
                    catch (Exception ex)
                    {
                    }
                    System.Threading.Thread.Sleep(5000);

                    // Each of the source's groups is tried on its own. A failed add is written to
                    // file with a timestamp, and the loop moves on.
                    foreach (GroupPrincipal g in srcDetails.GetGroups())
                    {
                        try
                        {
                            g.Members.Add(newUser);
                            g.Save();
                        }
                        catch (Exception e)
                        {
                            _amazonCoreService.WriteToFile(e.Message + DateTime.Now.ToString());
                        }
                    }
                    // Company and department are copied only when the source has non-empty values.
                    // A save failure here returns the form with the error even though the account
                    // and task already exist.
                    UserPrincipalEx uex = UserPrincipalEx.FindByIdentity(context, model.UserName);
                    if (uex != null)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(srcDetails.GetProperty("company")))
                            {
                                uex.Company = srcDetails.GetProperty("company");

                            }
                            if (!string.IsNullOrEmpty(srcDetails.GetProperty("department")))
                            {
                                uex.Department = srcDetails.GetProperty("department");
                            }
                            if (!string.IsNullOrEmpty(model.JobTitle))
                            {
                                uex.Title = model.JobTitle;
                            }
                            uex.Save();

                        }
                        catch (Exception e)
                        {
                            runningModes2.Add(RunningMode.ALWAYS_ON);
                            runningModes2.Add(RunningMode.AUTO_STOP);
                            model.RunningMode = runningModes2;
                            model.Error = e.Message;
                            this.ModelState.AddModelError(string.Empty, e.Message);
                            return View(model);

                        }

                    }

                    return Json(new { Valid = true });

                }
                else
                {
                    this.ModelState.AddModelError(string.Empty, "Domain Not Integrated");
                    runningModes2.Add(RunningMode.ALWAYS_ON);
                    runningModes2.Add(RunningMode.AUTO_STOP);
                    model.RunningMode = runningModes2;
                    return View(model); // failed
                }



            }
            catch (Exception ex)
            {
                this.ModelState.AddModelError(string.Empty, ex.Message);
                return View(model); // failed
            }
        }



        /// <summary>
        /// Builds a 10-character password from four lowercase letters, four digits and two
        /// uppercase letters, each drawn from the cryptographic random generator. Example:
        /// abcd4821XY.
        /// </summary>
        private string RandomPassword(int size = 0)
        {

            StringBuilder builder = new StringBuilder();
            builder.Append(RandomString(4, true));
            // GetInt32's upper bound is exclusive, so the number falls between 1000 and 9998 and
            // always has four digits.
            builder.Append(RandomNumber(1000, 9999));
            builder.Append(RandomString(2, false));
            return builder.ToString();

        }
        private int RandomNumber(int min, int max)
        {
            return RandomNumberGenerator.GetInt32(min, max);
        }
        private string RandomString(int size, bool lowerCase)
        {
            var builder = new StringBuilder();
            for (int i = 0, loopTo = size - 1; i <= loopTo; i++)
            {
                // GetInt32(26) gives 0 to 25, and adding 65 maps that to the ASCII capitals A to
                // Z.
                char ch = Convert.ToChar(RandomNumberGenerator.GetInt32(26) + 65);
                builder.Append(ch);
            }
            if (lowerCase)
                return builder.ToString().ToLower();
            return builder.ToString();
        }

        private int UpdateTask(int id, PrincipalContext context, string domain)
        {
            try
            {

                using (Context.WsmContext db = _dbContextFactory.CreateDbContext())
                {
                    var task = db.PortalTasks.Find(id);
                    
                    // The lookup string uses the domain passed in, not the one stored on the task,
                    // so it must match the domain the account was created in.
                    string upn = domain + "\\" + task.UserName;

                    UserPrincipal user = UserPrincipal.FindByIdentity(context, upn);
                    if (user != null)
                    {
                        task.Step = 3;
                        task.UserCreated = true;
                        db.SaveChanges();
                        return 3;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            catch
            {
                return -1;
            }


        }


    }
}
