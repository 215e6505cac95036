/*
 * Serves the portal's settings pages: AWS accounts, directory domains, auto-provision profiles and
 * their tags, fixed tag names and values, password-policy emails, branding, the service log and
 * the main Settings page. Most actions load PortalConfiguration and CustomSettings through the
 * configuration service, copy posted view-model fields onto them and save both back. Settings
 * first refreshes licence state, which also writes the configuration, then builds one
 * sub-view-model per section through the private Set helpers; the matching SaveChanges action
 * writes those fields back. Secrets go to the forms decrypted and are replaced only when a
 * non-empty value is posted. Several actions return Task, so a successful call gets an empty
 * response.
 */
using Amazon;
using Amazon.KeyManagementService.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using WSM.ViewModels.Configuration;
using WSM.ViewModels.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Models;
using Models.Dto;
using Services;
using Services.AmazonWsm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Mail;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace WSM.Controllers
{
    /// <summary>
    /// Authorize on the class applies the named configuration policy to every action below.
    /// </summary>
    [Authorize(Policy = "Permissions.Navigation.Configuration")]
    public class ConfigurationController : WsmController
    {
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IAmazonWorkspaceService _amazonWorkspaceService;
        private readonly IConfigurationService _configurationService;
        private readonly IResourcesService _resourcesService;
        private readonly IUserService _userService;
        private readonly IWorkspacesService _workspaceService;
        private readonly IWorkspacesWebService _workspaceWebService;
        /// <summary>
        /// Unlike the other fields, this is a concrete type; in this class it is used only for the
        /// KMS key lookup in EditDomain.
        /// </summary>
        private readonly AmazonActiveDirectoryService _amazonActiveDirectoryService;
        /// <summary>
        /// Used only by TestSmtp.
        /// </summary>
        private readonly ILoggingService _loggingService;

        /// <summary>
        /// The user, configuration, workspaces and logging services come from the shared bundle,
        /// which is also handed to the WsmController base; the rest are injected one by one.
        /// </summary>
        public ConfigurationController(
            IServiceBundle serviceBundle,
            IAmazonCoreService amazonCoreService,
            IAmazonWorkspaceService amazonWorkspaceService,
            IResourcesService resourcesService,
            AmazonActiveDirectoryService amazonActiveDirectoryService,
            IWorkspacesWebService workspacesWebService) : base(serviceBundle)
        {
            _userService = serviceBundle.UserService;
            _configurationService = serviceBundle.ConfigurationService;
            _workspaceService = serviceBundle.WorkspacesService;
            _workspaceWebService = workspacesWebService;
            _amazonCoreService = amazonCoreService;
            _amazonWorkspaceService = amazonWorkspaceService;
            _resourcesService = resourcesService;
            _amazonActiveDirectoryService = amazonActiveDirectoryService;
            _loggingService = serviceBundle.LoggingService;
        }

        [HttpGet]
        public async Task<IActionResult> AddAccount()
        {
            var model = new EditAccountViewModel();

            // Renders the shared EditAccount partial, so adding and editing use one form.
            return PartialView("EditAccount", model);
        }

        /// <summary>
        /// Copies the form onto a new AWSAccount. MasterAccount is not copied, and RoleToAssume is
        /// written to the entity's RoleToAssum.
        /// </summary>
        [HttpPost]
        public async Task AddAccount(EditAccountViewModel model)
        {
            var awsAccount = new AWSAccount()
            {
                AccountId = model.AccountId,
                ADIntegrated = model.ADIntegrated,
                AliasName = model.AliasName,
                LogGroup = model.LogGroup,
                CostBucket = model.CostBucket,
                CostOptimizer = model.CostOptimizer,
                DryRun = model.DryRun,
                WorkSpaces = model.WorkSpaces,
                AppStream = model.AppStream,
                AppStreamSettings = model.AppStreamSettings,
                AppStreamGrpContext = model.AppStreamGrpContext,
                RoleToAssum = model.RoleToAssume,
                DefaultRegion = model.DefaultRegion,
                AppStreamBucket = model.AppStreamBucket
            };
            // The action returns Task, so MVC answers with an empty success once the save
            // finishes; an exception from the service propagates out of the action.
            await _configurationService.AddAwsAccount(awsAccount);
        }

        public async Task<IActionResult> AddDomain()
        {
            var model = new EditDomainViewModel()
            {
            };

            // Shares the EditDomain partial with the edit action.
            return PartialView("EditDomain", model);
        }

        [HttpPost]
        public async Task AddDomain(EditDomainViewModel model)
        {
            // A new domain gets no KMSKey; in this class only the EditDomain post sets it.
            var domain = new DirectoryAccount()
            {
                Account = model.Account,
                PasswordDecrypted = model.Password,
                ADIntegrated = model.ADIntegrated,
                COBucket = model.COBucket,
                DefaultOu = model.DefaultOu,
                DirectoryId = model.DirectoryId,
                Domain = model.Domain,
                DryRun = model.DryRun,
                NetBios = model.NetBios,
            };
            // Uses the same empty-response pattern as the account save.
            await _configurationService.AddDirectoryAccount(domain);
        }

        public async Task<IActionResult> AddProfile()
        {
            var configuration = await _configurationService.GetConfiguration();
            var accounts = await _amazonCoreService.GetAccounts();

            // At least one account must exist. The first account and the portal-wide Region choose
            // the starting bundle list; with no accounts, primaryAccount is null and reading its
            // AccountId throws.
            var primaryAccount = accounts.FirstOrDefault();

            // Tags stays null, and TagNames and AutoDelete are left unset, unlike in EditProfile.
            var model = new EditProfileViewModel()
            {
                Accounts = accounts,
                Directories = await _resourcesService.GetDirectories(),
                Regions = await _resourcesService.GetRegions(),
                Bundles = await _resourcesService.GetFilteredBundles(primaryAccount.AccountId, configuration.Region),
                Modes = new()
                        {
                            RunningMode.ALWAYS_ON,
                            RunningMode.AUTO_STOP
                        },
                Tags = null
            };
            return PartialView("EditProfile", model);
        }

        public async Task<IActionResult> AddTagName()
        {
            var model = new AddTagNameViewModel();
            return PartialView(model);
        }

        [HttpPost]
        public async Task<IActionResult> AddTagName(AddTagNameViewModel model)
        {
            try
            {
                // Invalid input skips the save and falls through to the final failure reply, which
                // carries the binding errors.
                if (ModelState.IsValid)
                {
                    var tagName = new TagName
                    {
                        Name = model.Name,
                        FixedValues = model.FixedValues
                    };

                    await _configurationService.AddTagName(tagName);
                    // The audit records the action, the new name and the signed-in user.
                    AddAudit("Tag Name Added ", model.Name, User.Identity.Name);
                    return Json(new { success = true });
                }
            }
            catch (Exception ex)
            {
                // A service exception becomes a model error, so the client receives it in the same
                // errors list as validation failures.
                ModelState.AddModelError("", ex.Message);
                return Json(new { success = false, errors = ModelStateErrors() });
            }
            return Json(new { success = false, errors = ModelStateErrors() });
        }

        /// <summary>
        /// id is the TagName that the new value will belong to.
        /// </summary>
        public async Task<IActionResult> AddTagValue(int id)
        {
            var model = new AddTagValueViewModel
            {
                TagNameId = id
            };
            return PartialView(model);
        }

        [HttpPost]
        public async Task<IActionResult> AddTagValue(AddTagValueViewModel model)
        {
            try
            {
                if (ModelState.IsValid)
                {
                    var tagValue = new TagValue
                    {
                        Value = model.TagValue,
                        TagNameId = model.TagNameId,
                    };

                    // Unlike AddTagName, this writes no audit entry for the new value.
                    await _configurationService.AddTagValue(tagValue);

                    return Json(new { success = true });
                }
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return Json(new { success = false, errors = ModelStateErrors() });
            }
            return Json(new { success = false, errors = ModelStateErrors() });
        }

        public async Task<IActionResult> AutoProvision()
        {
            var autoProvisionProfiles = await _configurationService.GetAutoProvisionProfiles();
            var directories = await _resourcesService.GetDirectories();
            var errors = new List<string>();

            // Rewrites DirectoryId on each loaded profile for display only; nothing in this action
            // saves the profiles.
            foreach (var profile in autoProvisionProfiles)
            {
                var directory = directories.FirstOrDefault(x => x.DirectoryId == profile.DirectoryId);
                // A found directory with a non-empty alias shows the alias in place of the raw id.
                if (directory != null && !String.IsNullOrEmpty(directory.DirectoryAlias))
                {
                    profile.DirectoryId = directory.DirectoryAlias;
                }
                // A profile whose directory no longer exists adds one error line naming its old
                // id, then shows DELETED in place of that id.
                if (directory == null)
                {
                    errors.Add("The Directory " + profile.DirectoryId + " is not available.  Please select an alternate WorkSpaces Directory or delete this AP Profile");
                    profile.DirectoryId = "DELETED";
                }
            }
            var model = new AutoProvisionViewModel
            {
                Profiles = autoProvisionProfiles,
                Errors = errors
            };

            return View(model);
        }

        public async Task<IActionResult> Branding()
        {
            return View();
        }

        [HttpPost]
        public async Task<IActionResult> Branding(IFormFile file)
        {
            // The suffix test is case-sensitive: logo.png passes, while logo.PNG is rejected with
            // a model error and the form is shown again.
            if (!file.FileName.EndsWith(".png"))
            {
                ModelState.AddModelError("file", "File must be of type PNG");
                return View();
            }
            try
            {
                // The target folder is wwwroot/media/logos/branding under the current working
                // directory, with a trailing separator so the file name can be appended.
                var baseDirectory = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "wwwroot", "media", "logos", "branding") + Path.DirectorySeparatorChar;
                if (System.IO.File.Exists(baseDirectory + "brand-logo.png"))
                {
                    // Forces a collection and waits for finalizers, so any unreferenced stream
                    // still open on the old logo is closed before the delete.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    System.IO.File.Delete(baseDirectory + "brand-logo.png");
                }
                // FileMode.Create creates or truncates brand-logo.png, so an upload always
                // replaces the logo under the same name.
                using (var fileStream = new FileStream(baseDirectory + "brand-logo.png", FileMode.Create))
                {
                    await file.CopyToAsync(fileStream);
                }
                AddAudit("Change Branding", "System", User.Identity.Name);

                return View();
            }
            catch (Exception)
            {
                // Rethrows the original exception unchanged; the catch adds no handling.
                throw;
            }
        }

        [HttpPost]
        public async Task<IActionResult> BulkDeleteTag(string tagName, string validate)
        {
            try
            {
                // The typed confirmation must equal tagName exactly, including case. "Dept"
                // against "dept" is refused without calling the service.
                if (tagName == validate)
                {
                    // The service's result text is passed to the client as the message.
                    var result = await _amazonWorkspaceService.DeleteBulkTag(tagName, User.Identity.Name);
                    return Json(new { success = true, message = result });
                }
                return Json(new { success = false, message = "Tag name and confirmation do not match" });
            }
            catch (Exception)
            {
                // Any failure is reported with one generic message, and the exception itself is
                // not returned.
                return Json(new { success = false, message = "An error occurred whilst bulk deleting the tag" });
            }
        }

        public async Task<IActionResult> DeleteProfile(int id)
        {
            await _configurationService.RemoveProfile(id);
            return RedirectToAction("AutoProvision");
        }

        public async Task<IActionResult> DomainPasswordPolicy(int? id, bool? newEntry)
        {
            // Every stored entry is loaded and sent along with the form.
            List<CustomPassword> customPasswords = await _configurationService.GetCustomPasswords();

            var model = new DomainPasswordViewModel()
            {
                CustomPasswords = customPasswords
            };

            // To load an entry, id must be non-null, non-zero and present in the list. Id 0, no id
            // or an unknown id all open a blank new entry with NewEntry set.
            if (id != null && id != 0 && customPasswords.Any(x => x.Id == id))
            {
                var customPassword = customPasswords.FirstOrDefault(x => x.Id == id);

                model.PageTital = customPassword.PageTital;
                model.Subject = customPassword.Subject;
                model.EmailText = customPassword.EmailText;
                model.ButtonText = customPassword.ButtonText;
                model.CurrentPassword = customPassword.CurrentPassword;
                model.PasswordText = customPassword.PasswordText;
                model.NewPassword = customPassword.NewPassword;
                model.ConfirmPassword = customPassword.ConfirmPassword;
                model.Domain = customPassword.Domain;
                model.Id = customPassword.Id;
                model.LowerCase = customPassword.LowerCase;
                model.UpperCase = customPassword.UpperCase;
                model.Number = customPassword.Number;
                model.SpecialChar = customPassword.SpecialChar;
                model.PasswordLengthText = customPassword.PasswordLengthText;
                model.PasswordLength = customPassword.PasswordLength;
                model.InstructionText = customPassword.InstructionText;
                model.NewEntry = false;
            }
            else
            {
                model.NewEntry = true;
            }

            return View(model);
        }

        [HttpPost]
        public async Task<IActionResult> DomainPasswordPolicy(DomainPasswordViewModel model)
        {
            // A null Id, or an Id the service does not find, both lead to creating a new entry.
            var customPassword = (model.Id != null) ? await _configurationService.GetCustomPassword((int)model.Id) : null;

            if (customPassword == null)
            {
                // Only Subject, EmailText, PasswordText and Domain are taken from the form on
                // either path; the other fields shown by the GET keep their stored values, or stay
                // unset for a new entry.
                customPassword = new CustomPassword()
                {
                    Subject = model.Subject,
                    EmailText = model.EmailText,
                    PasswordText = model.PasswordText,
                    Domain = model.Domain,
                };
                await _configurationService.AddCustomPassword(customPassword);
            }
            else
            {
                customPassword.Subject = model.Subject;
                customPassword.EmailText = model.EmailText;
                customPassword.PasswordText = model.PasswordText;
                customPassword.Domain = model.Domain;
                await _configurationService.UpdateCustomPassword(customPassword);
            }

            // Redirects to the GET with this entry's Id, so the page reloads showing it.
            return RedirectToAction("DomainPasswordPolicy", new { id = customPassword.Id });
        }

        public async Task<IActionResult> RemoveDomainPasswordPolicy(int id)
        {
            await _configurationService.DeleteCustomPassword(id);
            // Without an id the GET opens a blank new entry.
            return RedirectToAction("DomainPasswordPolicy");
        }

        public async Task<IActionResult> EditAccount(int id)
        {
            var account = await _configurationService.GetAwsAccount(id);
            // MasterAccount is shown on the form, but the post below never writes it back.
            var model = new EditAccountViewModel()
            {
                Id = id,
                AccountId = account.AccountId,
                ADIntegrated = account.ADIntegrated,
                AliasName = account.AliasName,
                AppStream = account.AppStream,
                AppStreamSettings = account.AppStreamSettings,
                AppStreamGrpContext = account.AppStreamGrpContext,
                CostBucket = account.CostBucket,
                CostOptimizer = account.CostOptimizer,
                DefaultRegion = account.DefaultRegion,
                DryRun = account.DryRun,
                LogGroup = account.LogGroup,
                MasterAccount = account.MasterAccount,
                RoleToAssume = account.RoleToAssum,
                AppStreamBucket = account.AppStreamBucket,
                WorkSpaces = account.WorkSpaces
            };
            return PartialView(model);
        }

        [HttpPost]
        public async Task EditAccount(EditAccountViewModel model)
        {
            // Loads the stored account and overwrites each edited field before saving; fields not
            // on the form keep their stored values.
            var awsAccount = await _configurationService.GetAwsAccount(model.Id);
            awsAccount.AccountId = model.AccountId;
            awsAccount.ADIntegrated = model.ADIntegrated;
            awsAccount.AliasName = model.AliasName;
            awsAccount.AppStream = model.AppStream;
            awsAccount.AppStreamSettings = model.AppStreamSettings;
            awsAccount.AppStreamGrpContext = model.AppStreamGrpContext;
            awsAccount.CostBucket = model.CostBucket;
            awsAccount.CostOptimizer = model.CostOptimizer;
            awsAccount.DefaultRegion = model.DefaultRegion;
            awsAccount.DryRun = model.DryRun;
            awsAccount.LogGroup = model.LogGroup;
            awsAccount.WorkSpaces = model.WorkSpaces;
            awsAccount.RoleToAssum = model.RoleToAssume;
            awsAccount.AppStreamBucket = model.AppStreamBucket;
            await _configurationService.UpdateAwsAccount(awsAccount);
        }

        public async Task<IActionResult> EditDomain(int id)
        {
            var domain = await _configurationService.GetDirectoryAccount(id);
            // The directory is looked up by the domain's DirectoryId; its account and region are
            // used only when custom KMS keys are turned on.
            var directory = await _resourcesService.GetDirectory(domain.DirectoryId);
            var settings = await _configurationService.GetCustomSettings();
            // The stored password goes to the form decrypted, and the post keeps it when the field
            // comes back blank.
            var model = new EditDomainViewModel()
            {
                Id = id,
                DirectoryId = domain.DirectoryId,
                NetBios = domain.NetBios,
                Domain = domain.Domain,
                DefaultOu = domain.DefaultOu,
                Account = domain.Account,
                Password = domain.PasswordDecrypted,
                COBucket = domain.COBucket,
                ADIntegrated = domain.ADIntegrated,
                DryRun = domain.DryRun,
                KMSKey = domain.KMSKey,
                UseCustomKMSKey = settings.CustomKMSKey
            };

            // Keys are fetched only when CustomKMSKey is on; otherwise Keys keeps the view model's
            // default.
            if (settings.CustomKMSKey)
            {
                model.Keys = await _amazonActiveDirectoryService.GetKMSKeys(directory.AccountId, directory.DirectoryRegion);
            }

            return PartialView(model);
        }

        [HttpPost]
        public async Task EditDomain(EditDomainViewModel model)
        {
            var domain = await _configurationService.GetDirectoryAccount(model.Id);
            domain.DirectoryId = model.DirectoryId;
            domain.NetBios = model.NetBios;
            domain.Domain = model.Domain;
            domain.DefaultOu = model.DefaultOu;
            domain.Account = model.Account;
            // A null or empty posted password keeps the stored one; any other value replaces it.
            domain.PasswordDecrypted = (string.IsNullOrEmpty(model.Password)) ? domain.PasswordDecrypted : model.Password;
            domain.COBucket = model.COBucket;
            domain.ADIntegrated = model.ADIntegrated;
            domain.DryRun = model.DryRun;
            // KMSKey is written regardless of the CustomKMSKey setting.
            domain.KMSKey = model.KMSKey;
            await _configurationService.UpdateDirectoryAccount(domain);
        }

        public async Task<IActionResult> EditProfile(int id)
        {
            var configuration = await _configurationService.GetConfiguration();
            var profile = await _configurationService.GetAutoProvisionProfile(id);

            // The bundle list follows the profile's own account and region, not the defaults
            // AddProfile uses. AutoDelete carries the portal-wide flag, which SaveProfile uses to
            // decide whether to check the auto-delete days.
            var model = new EditProfileViewModel
            {
                Profile = profile,
                Accounts = await _amazonCoreService.GetAccounts(),
                Directories = await _resourcesService.GetDirectories(),
                Regions = await _resourcesService.GetRegions(),
                Bundles = await _resourcesService.GetFilteredBundles(profile.AccountId, profile.Region),
                Modes = new()
                {
                    RunningMode.ALWAYS_ON,
                    RunningMode.AUTO_STOP
                },
                Tags = await _configurationService.GetAutoProvisionTags(id),
                TagNames = await _configurationService.GetTagNames(),
                AutoDelete = configuration.AutoDelete
            };

            return PartialView(model);
        }

        public async Task<IActionResult> FixedTags(FixedTagsViewModel model)
        {
            model.TagNames = await _configurationService.GetTagNames();

            // CurrentTag selects which tag's values are listed; without it TagValues stays unset
            // and only names are sent.
            if (model.CurrentTag != null)
            {
                model.TagValues = await _configurationService.GetTagValues((int)model.CurrentTag);
            }

            return View(model);
        }

        public async Task<IActionResult> GetBundles(string account, string region)
        {
            // Reuses EditProfileViewModel with only Bundles filled, giving just the bundle list
            // for the chosen account and region.
            var model = new EditProfileViewModel();

            model.Bundles = await _resourcesService.GetFilteredBundles(account, region);

            return PartialView(model);
        }

        public async Task<IActionResult> GetTagValue(int id)
        {
            var tagName = await _configurationService.GetTagName(id);
            var model = new GetTagValueViewModel()
            {
                TagName = tagName,
                TagValues = await _configurationService.GetTagValues(id),
            };
            return PartialView(model);
        }

        /// <summary>
        /// These remove actions return no body and do not redirect, unlike RemoveTagName and
        /// RemoveTagValue.
        /// </summary>
        public async Task RemoveAccount(int id)
        {
            await _configurationService.RemoveAwsAccount(id);
        }

        public async Task RemoveDomain(int id)
        {
            await _configurationService.RemoveDirectoryAccount(id);
        }

        public async Task RemoveProfileTag(int id)
        {
            await _configurationService.RemoveProfileTag(id);
        }

        public async Task<IActionResult> RemoveTagName(int id)
        {
            await _configurationService.RemoveTagName(id);
            // Redirects without a current tag, so no tag's values are listed.
            return RedirectToAction("FixedTags");
        }

        public async Task<IActionResult> RemoveTagValue(int id, int currentTagId)
        {
            await _configurationService.RemoveTagValue(id);
            // Passing currentTag back reopens FixedTags with the same tag's values listed.
            return RedirectToAction("FixedTags", new { currentTag = currentTagId });
        }

        [HttpPost]
        public async Task SaveChangesActiveDirectory(SettingsViewModel model)
        {
            var configuration = await _configurationService.GetConfiguration();

            // When the Forest switch has changed, only the switch is saved and every other posted
            // field is ignored. Example: turning Forest on with a forest account filled in stores
            // the flag alone, and a second save writes the forest fields.
            if (configuration.Forest != model.ActiveDirectory.Forest)
            {
                configuration.Forest = model.ActiveDirectory.Forest;
            }
            else
            {
                configuration.DisableDeleteComputerObject = model.ActiveDirectory.DisableDeleteComputerObject;
                configuration.DisableLDAPs = model.ActiveDirectory.DisableLDAPs;
                // Forest mode writes only the forest account, preferred domain and password; the
                // other mode writes only the domain user, NetBIOS name, FQDN, default OU and
                // password.
                if (model.ActiveDirectory.Forest == true)
                {
                    configuration.ForestAccount = model.ActiveDirectory.ForestAccount;
                    configuration.PreferredDomain = model.ActiveDirectory.PreferredDomain;
                    // For a blank posted password, the current decrypted value is assigned back,
                    // which re-encrypts it, or does nothing when none is stored.
                    configuration.ForestPasswordDecrypted = (string.IsNullOrEmpty(model.ActiveDirectory.ForestPasswordDecrypted)) ? configuration.ForestPasswordDecrypted : model.ActiveDirectory.ForestPasswordDecrypted;

                }
                else
                {
                    configuration.ADUser = model.ActiveDirectory.ADUser;
                    configuration.NetBiosName = model.ActiveDirectory.NetBiosName;
                    configuration.FQDN = model.ActiveDirectory.FQDN;
                    configuration.DefaultUserOU = model.ActiveDirectory.DefaultUserOU;
                    // The domain password follows the same keep-on-blank rule.
                    configuration.ADPwdDecrypted = (string.IsNullOrEmpty(model.ActiveDirectory.ADPwdDecrypted)) ? configuration.ADPwdDecrypted : model.ActiveDirectory.ADPwdDecrypted;
                }
            }
            await _configurationService.UpdateConfiguration(configuration);
        }

        public async Task SaveChangesApps(SettingsViewModel model)
        {
            var configuration = await _configurationService.GetConfiguration();

            // Every application field is copied as posted, blanks included.
            configuration.Applications = model.Apps.Applications;
            configuration.AppGroup = model.Apps.AppGroup;
            configuration.CloudPaging = model.Apps.CloudPaging;
            configuration.NumecentAccount = model.Apps.NumecentAccount;
            configuration.DynamicApps = model.Apps.DynamicApps;
            configuration.DynAppPath = model.Apps.DynAppPath;
            configuration.AppStreamAppGroup = model.Apps.AppStreamAppGroup;
            configuration.AppStreamGrpContext = model.Apps.AppStreamGrpContext;
            await _configurationService.UpdateConfiguration(configuration);
        }

        public async Task SaveChangesAutoChangeComputeType(SettingsViewModel model)
        {
            var configuration = await _configurationService.GetConfiguration();

            // AutoChange and the four nullable values LPU, HPU, LMU and HMU are saved as posted,
            // with no check between them.
            configuration.AutoChange = model.AutoChangeComputeType.AutoChange;
            configuration.LPU = model.AutoChangeComputeType.LPU;
            configuration.HPU = model.AutoChangeComputeType.HPU;
            configuration.LMU = model.AutoChangeComputeType.LMU;
            configuration.HMU = model.AutoChangeComputeType.HMU;


            await _configurationService.UpdateConfiguration(configuration);
        }

        public async Task SaveChangesAws(SettingsViewModel model)
        {
            var configuration = await _configurationService.GetConfiguration();
            var customSettings = await _configurationService.GetCustomSettings();

            // As with Forest, toggling MultiAccount saves only that flag; the other AWS fields are
            // written on the next save.
            if (configuration.MultiAccount != model.Aws.MultiAccount)
            {
                configuration.MultiAccount = model.Aws.MultiAccount;
            }
            else
            {
                // In multi-account mode the stored AccountId is kept and the posted one is
                // ignored.
                configuration.AccountId = (!configuration.MultiAccount) ? model.Aws.AccountId : configuration.AccountId;
                configuration.Region = model.Aws.Region;
                configuration.AwsBundles = model.Aws.AwsBundles;
                // The form's FixedValues maps onto configuration.TagNames, the same pairing
                // SetAmazonWebServiceViewModel reads back.
                configuration.TagNames = model.Aws.FixedValues;
                // CustomKMSKey lives in CustomSettings, which is saved below even when only
                // MultiAccount changed.
                customSettings.CustomKMSKey = model.Aws.CustomKMSKey;
                configuration.CostOptimizer = model.Aws.CostOptimizer;
                configuration.DryRun = model.Aws.DryRun;
                configuration.CostBucket = model.Aws.CostBucket;
                configuration.COVersion = model.Aws.COVersion;
            }
            await _configurationService.UpdateConfiguration(configuration);
            await _configurationService.UpdateCustomSettings(customSettings);
        }

        [HttpPost]
        public async Task SaveChangesEnterprise(SettingsViewModel model)
        {
            var configuration = await _configurationService.GetConfiguration();
            var customSettings = await _configurationService.GetCustomSettings();

            configuration.DisableSelfService = model.Portal.DisableSelfService;
            configuration.OIDCAuthentication = model.Portal.OIDCAuthentication;
            configuration.ClientId = model.Portal.ClientId;
            // Unlike the password fields, ClientSecret is written as posted, so a blank field
            // clears it.
            configuration.ClientSecret = model.Portal.ClientSecret;
            configuration.Authority = model.Portal.Authority;
            configuration.LoginButtonName = model.Portal.LoginButtonName;
            configuration.SessionTimeout = model.Portal.SessionTimeout;
            configuration.UserChangePassword = model.Portal.UserChangePassword;
            configuration.UserRestore = model.Portal.UserRestore;
            configuration.UserMigrate = model.Portal.UserMigrate;
            configuration.UserRebuild = model.Portal.UserRebuild;
            configuration.DisableScheduler = model.Portal.DisableScheduler;
            configuration.ActivityReporting = model.Portal.ActivityReporting;
            configuration.ReportEmail = model.Portal.ReportEmail;
            configuration.UseSystemProxy = model.Portal.UseSystemProxy;
            configuration.ProxyAddress = model.Portal.ProxyAddress;
            configuration.Wsus = model.Portal.Wsus;
            configuration.WsusHttps = model.Portal.WsusHttps;
            configuration.WsusUrl = model.Portal.WsusUrl;
            configuration.WsusPort = model.Portal.WsusPort;
            configuration.RetentionDays = model.Portal.RetentionDays;
            // ShowAuditLog and EventsToDisplay go to CustomSettings; every other field here goes
            // to the configuration record.
            customSettings.ShowAuditLog = model.Portal.ShowAuditLog;

            customSettings.EventsToDisplay = model.Portal.EventsToDisplay;
            await _configurationService.UpdateConfiguration(configuration);
            await _configurationService.UpdateCustomSettings(customSettings);
        }

        public async Task SaveChangesRemoteService(SettingsViewModel model)
        {
            var configuration = await _configurationService.GetConfiguration();

            configuration.RemoteUser = model.RemoteService.RemoteUser;

            // A blank field keeps the stored remote password; a new value is encrypted into
            // RemotePwd by the setter.
            configuration.RemotePwdDecrypted = string.IsNullOrEmpty(model.RemoteService.RemotePassword)
                ? configuration.RemotePwdDecrypted
                : model.RemoteService.RemotePassword;

            configuration.RDP = model.RemoteService.Rdp;
            configuration.DameWare = model.RemoteService.DameWare;
            configuration.MSRA = model.RemoteService.MSRA;

            await _configurationService.UpdateConfiguration(configuration);
        }

        public async Task SaveChangesSmtp(SettingsViewModel model)
        {
            var configuration = await _configurationService.GetConfiguration();
            var customSettings = await _configurationService.GetCustomSettings();

            configuration.SMTPServer = model.Smtp.SMTPServer;
            configuration.SMTPPort = model.Smtp.SMTPPort;
            configuration.SMTPTLS = model.Smtp.SMTPTLS;
            configuration.SMTPUser = model.Smtp.SMTPUser;
            configuration.FromEmail = model.Smtp.FromEmail;
            configuration.PEmails = model.Smtp.PasswordExpiryEmails;
            configuration.AlternateEmail = model.Smtp.AlternateEmail;

            // These five fields belong to CustomSettings, not to the configuration record.
            customSettings.PasswordExpiryDays = model.Smtp.PasswordExpiryDays;
            customSettings.PasswordExpirySimulate = model.Smtp.PasswordExpirySimulate;
            customSettings.GetAlterateEmailFromAD = model.Smtp.GetAlterateEmailFromAD;
            customSettings.AlternateEmailAdAttribute = model.Smtp.AlternateEmailAdAttribute;
            customSettings.UpdateFrequency = model.Smtp.UpdateFrequency;


            // The password is changed only when one is posted. The setter ignores null but would
            // encrypt an empty string, so this check is what keeps a blank field from replacing
            // it.
            if (!string.IsNullOrEmpty(model.Smtp.SMTPPassword))
            {
                configuration.SMTPPwdDecrypted = model.Smtp.SMTPPassword;
            }

            await _configurationService.UpdateConfiguration(configuration);
            await _configurationService.UpdateCustomSettings(customSettings);
        }

        public async Task SaveChangesWorkSpaces(SettingsViewModel model)
        {
            var configuration = await _configurationService.GetConfiguration();
            var customSettings = await _configurationService.GetCustomSettings();

            // Stamps AutoDeleteEnabledDate only on the change from off to on. Saving again with
            // auto delete already on keeps the first stamp, and turning it off leaves the old
            // stamp. This check must run before AutoDelete is overwritten below.
            if (!configuration.AutoDelete && model.Aws.AutoDelete)
            {
                configuration.AutoDeleteEnabledDate = DateTime.Now;

            }

            configuration.WorkSpaces = model.Aws.WorkSpaces;
            configuration.ServiceUpdateFrequency = model.Aws.ServiceUpdateFrequency;
            configuration.AutoProvision = model.Aws.AutoProvision;
            configuration.APFrequency = model.Aws.APFrequency;
            configuration.UnhealthyReboot = model.Aws.UnhealthyReboot;
            configuration.GlobalAST = model.Aws.GlobalAST;
            configuration.ASTimeout = model.Aws.ASTimeout;
            configuration.AutoDelete = model.Aws.AutoDelete;
            configuration.AutoDeleteDays = model.Aws.AutoDeleteDays;
            configuration.AutoDeleteSafetyDays = model.Aws.AutoDeleteSafetyDays;
            configuration.AutoDeleteAutoStop = model.Aws.AutoDeleteAutoStop;
            configuration.Reboot = model.Aws.Reboot;
            configuration.RebootTag = model.Aws.RebootTag;
            configuration.LogGroup = model.Aws.LogGroup;

            customSettings.DisplayRealName = model.Aws.DisplayRealName;
            customSettings.DisplayUsername = model.Aws.DisplayUsername;
            customSettings.MMR = model.Aws.MMR;
            customSettings.TerminateStandby = model.Aws.TerminateStandby;
            customSettings.DisableEncryptByDefault = model.Aws.DisableEncryptByDefault;
            customSettings.AutoDeleteSimulate = model.Aws.AutoDeleteSimulate;
            // SaveChangesWorkSpacesWeb also saves this flag and writes nothing else.
            customSettings.WorkspaceWeb = model.Aws.WorkSpacesWeb;
            await _configurationService.UpdateConfiguration(configuration);
            await _configurationService.UpdateCustomSettings(customSettings);
        }

        public async Task SaveChangesWorkSpacesWeb(SettingsViewModel model)
        {
            var customSettings = await _configurationService.GetCustomSettings();
            customSettings.WorkspaceWeb = model.Aws.WorkSpacesWeb;
            await _configurationService.UpdateCustomSettings(customSettings);
        }

        [HttpPost]
        public async Task<IActionResult> SaveProfile(EditProfileViewModel model)
        {
            try
            {
                // The checks run only when the form carries the portal-wide AutoDelete flag and
                // the profile sets AutoDeleteDays; with no days set, no rule applies.
                if (model.AutoDelete == true)
                {
                    if (model.Profile.AutoDeleteDays != null)
                    {
                        // Both rules are checked before returning, so a profile with 5 days and no
                        // safety days gets two errors.
                        if (model.Profile.AutoDeleteSafetyDays == null)
                        {
                            ModelState.AddModelError("Error", "Safety Days are missing");
                        }
                        if (model.Profile.AutoDeleteDays < 7)
                        {
                            ModelState.AddModelError("Error", "Auto Delete Days too low");
                        }
                        // Any model error, including one from binding, stops the save here.
                        if (ModelState.Values.Any(v => v.Errors.Count > 0))
                        {
                            return Json(new { success = false, errors = ModelStateErrors() });
                        }
                    }
                }

                // An Id the service does not find returns null and falls through to creating a new
                // profile.
                var profile = await _configurationService.GetAutoProvisionProfile(model.Profile.Id);

                if (profile != null)
                {
                    profile.GroupName = model.Profile.GroupName;
                    profile.AccountId = model.Profile.AccountId;
                    profile.DirectoryId = model.Profile.DirectoryId;
                    profile.BundleId = model.Profile.BundleId;
                    profile.Region = model.Profile.Region;
                    profile.Mode = model.Profile.Mode;
                    profile.EncryptRoot = model.Profile.EncryptRoot;
                    profile.EncryptUser = model.Profile.EncryptUser;
                    profile.AutoDeleteSafetyDays = model.Profile.AutoDeleteSafetyDays;
                    profile.AutoDeleteDays = model.Profile.AutoDeleteDays;
                    // UpdateTime is set to local now on both the update and the create path.
                    profile.UpdateTime = DateTime.Now;
                    await _configurationService.UpdateAutoProvisionProfile(profile);
                }
                else
                {
                    profile = new AutoProvision()
                    {
                        GroupName = model.Profile.GroupName,
                        AccountId = model.Profile.AccountId,
                        DirectoryId = model.Profile.DirectoryId,
                        BundleId = model.Profile.BundleId,
                        Region = model.Profile.Region,
                        Mode = model.Profile.Mode,
                        EncryptRoot = model.Profile.EncryptRoot,
                        EncryptUser = model.Profile.EncryptUser,
                        AutoDeleteSafetyDays = model.Profile.AutoDeleteSafetyDays,
                        AutoDeleteDays = model.Profile.AutoDeleteDays,
                        UpdateTime = DateTime.Now
                    };
                    await _configurationService.AddAutoProvisionProfile(profile);
                }

                // The audit runs after either save path and names the profile's group.
                AddAudit("Profile Updated", model.Profile.GroupName, User.Identity.Name);
            }
            catch (Exception ex)
            {
                // Service failures become a model error and are returned in the same JSON shape as
                // validation errors.
                ModelState.AddModelError("", ex.Message);
                return Json(new { success = false, errors = ModelStateErrors() });
            }
            return Json(new { success = true });
        }

        public async Task SaveProfileTag(int id, int newKey, string newValue)
        {
            // newKey is a TagName Id. The profile tag stores the name text rather than the Id, so
            // renaming the TagName later does not change tags already saved.
            var tagName = await _configurationService.GetTagName(newKey);
            var profileTag = new AutoProvisionTag()
            {
                ProfileId = id,
                TagName = tagName.Name,
                TagValue = newValue
            };
            await _configurationService.AddProfileTag(profileTag);
        }

        public async Task<IActionResult> Settings()
        {
            // Missing records are replaced with fresh objects, so the sections below always have
            // something to read.
            var configuration = await _configurationService.GetConfiguration() ?? new PortalConfiguration();
            var customSettings = await _configurationService.GetCustomSettings() ?? new CustomSettings();
            // The live workspace count is used both in the licence request and as the in-use
            // figure shown.
            var workspacesCount = _workspaceService.GetWorkSpacesCount();
            var systemInformation = await GetLatestVersion();
            // The inherited GetLicense receives the configuration id, the live count and the
            // stored Version.
            var licenseInformation = await GetLicense((configuration.Id).ToString(), workspacesCount, configuration.Version);
            var domains = await _configurationService.GetDirectoryAccounts();
            var accounts = await _amazonCoreService.GetAccounts();
            var workspaceWebConfigurations = await _workspaceWebService.GetConfigurations();

            // Runs before the model is built, so the licensing section shows the refreshed
            // ExpiryTime; it also saves the configuration on every visit to this page.
            await UpdateLicensingConfiguration(configuration, licenseInformation);

            var model = new SettingsViewModel()
            {
                Licensing = SetViewModelLicensing(configuration, licenseInformation, systemInformation, workspacesCount),
                Portal = SetViewModelPortal(configuration, customSettings),
                ActiveDirectory = SetActiveDirectoryViewModel(configuration, domains),
                Aws = SetAmazonWebServiceViewModel(configuration, accounts, customSettings, workspaceWebConfigurations),
                RemoteService = SetRemoteServiceAccountViewModel(configuration),
                Smtp = SetSmtpViewModel(configuration, customSettings),
                Apps = SetApplicationsViewModel(configuration),
                AutoChangeComputeType = SetAutoChangeComputeTypeViewModel(configuration)
            };
            return View(model);

        }

        /// <summary>
        /// Passes the posted tile flags to the user service synchronously, then returns to the
        /// admin index.
        /// </summary>
        public IActionResult UserTileConfiguration(UserTileConfigurationViewModel model)
        {
            _userService.UpdateUserTileConfiguration(model.TileConfiguration);
            return RedirectToAction("Index", "Admin");
        }

        public async Task<IActionResult> ViewLogFile()
        {
            try
            {
                // Logs are read from a Logs folder under the application base directory, not the
                // working directory that Branding uses.
                var logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                // The file name uses today's short date in the current culture with slashes turned
                // into underscores, so a date written with slashes still yields a valid file name.
                var datePart = DateTime.Now.Date.ToShortDateString().Replace('/', '_');
                var fileName = "ServiceLog_" + datePart + ".txt";
                var filePath = Path.Combine(logDirectory, fileName);

                // Creating the folder and an empty file first means a day with no log shows an
                // empty list.
                if (!System.IO.Directory.Exists(logDirectory))
                {
                    System.IO.Directory.CreateDirectory(logDirectory);
                }
                if (!System.IO.File.Exists(filePath))
                {
                    await System.IO.File.WriteAllTextAsync(filePath, "");
                }

                var model = new ViewLogViewModel()
                {
                    LogFileContents = new List<string>()
                };
                var logfileContents = new List<string>();

                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (var streamReader = new StreamReader(fileStream))
                {
                    while (!streamReader.EndOfStream)
                    {
                        var line = await streamReader.ReadLineAsync();
                        logfileContents.Add(line);
                    }
                    // Reversed so that the last line in the file is listed first.
                    logfileContents.Reverse();
                    model.LogFileContents = logfileContents;
                    return View(model);
                }
            }
            catch (FileNotFoundException)
            {
                // A FileNotFoundException from the open gives a one-line placeholder instead of an
                // error.
                var model = new ViewLogViewModel()
                {
                    LogFileContents = new List<string>() { "No logs exist for today" }
                };
                return View(model);
            }
            catch (Exception ex)
            {
                // Any other failure returns status 500 with the full exception text as the body.
                return StatusCode(500, "Error reading the log file: " + ex.ToString());
            }
        }

        /// <summary>
        /// Fills the Active Directory section with both the forest and the single-domain fields and
        /// their decrypted passwords; SaveChangesActiveDirectory writes back only the set that
        /// matches the Forest mode.
        /// </summary>
        private ActiveDirectoryViewModel SetActiveDirectoryViewModel(PortalConfiguration configuration, List<DirectoryAccount> domains)
        {
            return new ActiveDirectoryViewModel
            {
                Forest = configuration.Forest,
                ADPwdDecrypted = configuration.ADPwdDecrypted,
                ADUser = configuration.ADUser,
                DefaultUserOU = configuration.DefaultUserOU,
                DisableDeleteComputerObject = configuration.DisableDeleteComputerObject,
                DisableLDAPs = configuration.DisableLDAPs,
                ForestAccount = configuration.ForestAccount,
                ForestPasswordDecrypted = configuration.ForestPasswordDecrypted,
                FQDN = configuration.FQDN,
                NetBiosName = configuration.NetBiosName,
                PreferredDomain = configuration.PreferredDomain,
                Domains = domains
            };
        }

        /// <summary>
        /// Builds the AWS section from both stores. The COVersions list of five labels is fixed
        /// here, and FixedValues reads configuration.TagNames.
        /// </summary>
        private AmazonWebServicesViewModel SetAmazonWebServiceViewModel(PortalConfiguration configuration, List<AWSAccount> accounts, CustomSettings customSettings, List<WorkspacesWebConfiguration> workspacesWebConfigurations)
        {
            return new AmazonWebServicesViewModel
            {
                AccountId = configuration.AccountId,
                MultiAccount = configuration.MultiAccount,
                WorkSpaces = configuration.WorkSpaces,
                WorkSpacesWeb = customSettings.WorkspaceWeb,
                WorkspacesWebConfigurations = workspacesWebConfigurations,
                AwsBundles = configuration.AwsBundles,
                CostOptimizer = configuration.CostOptimizer,
                DryRun = configuration.DryRun,
                Reboot = configuration.Reboot,
                Region = configuration.Region,
                LogGroup = configuration.LogGroup,
                CostBucket = configuration.CostBucket,
                COVersion = configuration.COVersion,
                COVersions = new()
                {
                    "2.6.5",
                    "2.6",
                    "2.5",
                    "2.4",
                    "2.3",
                },
                RebootTag = configuration.RebootTag,
                Accounts = accounts,
                ServiceUpdateFrequency = configuration.ServiceUpdateFrequency,
                AutoDelete = configuration.AutoDelete,
                AutoDeleteDays = configuration.AutoDeleteDays,
                AutoDeleteSafetyDays = configuration.AutoDeleteSafetyDays,
                AutoDeleteAutoStop = configuration.AutoDeleteAutoStop,
                AutoDeleteSimulate = customSettings.AutoDeleteSimulate,
                AutoProvision = configuration.AutoProvision,
                APFrequency = configuration.APFrequency,
                UnhealthyReboot = configuration.UnhealthyReboot,
                FixedValues = configuration.TagNames,
                GlobalAST = configuration.GlobalAST,
                ASTimeout = configuration.ASTimeout,
                MMR = customSettings.MMR,
                TerminateStandby = customSettings.TerminateStandby,
                DisableEncryptByDefault = customSettings.DisableEncryptByDefault,
                CustomKMSKey = customSettings.CustomKMSKey,
                DisplayRealName = customSettings.DisplayRealName,
                DisplayUsername = customSettings.DisplayUsername

            };
        }

        /// <summary>
        /// Mirrors SaveChangesApps field for field.
        /// </summary>
        private ApplicationsViewModel SetApplicationsViewModel(PortalConfiguration configuration)
        {
            return new ApplicationsViewModel
            {
                Applications = configuration.Applications,
                AppGroup = configuration.AppGroup,
                CloudPaging = configuration.CloudPaging,
                NumecentAccount = configuration.NumecentAccount,
                DynamicApps = configuration.DynamicApps,
                DynAppPath = configuration.DynAppPath,
                AppStreamAppGroup = configuration.AppStreamAppGroup,
                AppStreamGrpContext = configuration.AppStreamGrpContext
            };
        }

        /// <summary>
        /// Mirrors SaveChangesAutoChangeComputeType.
        /// </summary>
        private AutoChangeComputeTypeViewModel SetAutoChangeComputeTypeViewModel(PortalConfiguration configuration)
        {
            return new AutoChangeComputeTypeViewModel
            {
                AutoChange = configuration.AutoChange,
                LPU = configuration.LPU,
                HPU = configuration.HPU,
                LMU = configuration.LMU,
                HMU = configuration.HMU
            };
        }

        /// <summary>
        /// The remote password goes out decrypted, and SaveChangesRemoteService keeps it when the
        /// field returns blank.
        /// </summary>
        private RemoteServiceAccountViewModel SetRemoteServiceAccountViewModel(PortalConfiguration configuration)
        {
            return new RemoteServiceAccountViewModel
            {
                RemoteUser = configuration.RemoteUser,
                RemotePassword = configuration.RemotePwdDecrypted,
                Rdp = configuration.RDP,
                DameWare = configuration.DameWare,
                MSRA = configuration.MSRA
            };
        }

        /// <summary>
        /// Splits fields between configuration and CustomSettings the same way SaveChangesSmtp
        /// writes them back.
        /// </summary>
        private SmtpViewModel SetSmtpViewModel(PortalConfiguration configuration, CustomSettings customSettings)
        {
            return new SmtpViewModel
            {
                SMTPServer = configuration.SMTPServer,
                SMTPPort = configuration.SMTPPort,
                SMTPTLS = configuration.SMTPTLS,
                SMTPUser = configuration.SMTPUser,
                SMTPPassword = configuration.SMTPPwdDecrypted,
                FromEmail = configuration.FromEmail,
                PasswordExpiryEmails = configuration.PEmails,
                AlternateEmail = configuration.AlternateEmail,
                PasswordExpiryDays = customSettings.PasswordExpiryDays,
                PasswordExpirySimulate = customSettings.PasswordExpirySimulate,
                GetAlterateEmailFromAD = customSettings.GetAlterateEmailFromAD,
                AlternateEmailAdAttribute = customSettings.AlternateEmailAdAttribute,
                UpdateFrequency = customSettings.UpdateFrequency
            };
        }

        /// <summary>
        /// UpgradeAvailable and _VERSION are inherited. InUse is the live count passed in, not a
        /// stored value, and Expiry is the ExpiryTime that UpdateLicensingConfiguration has just
        /// refreshed.
        /// </summary>
        private LicenseViewModel SetViewModelLicensing(PortalConfiguration configuration, Models.Dto.LicenseInformation licenseInformation, Models.Dto.SystemInformation systemInformation, int workspacesCount)
        {
            return new LicenseViewModel
            {
                UpgradeAvailable = UpgradeAvailable(systemInformation),
                Version = _VERSION,
                Expiry = configuration.ExpiryTime,
                Purchased = licenseInformation.Purchased,
                InUse = workspacesCount
            };
        }

        /// <summary>
        /// Matches the fields SaveChangesEnterprise writes, including ClientSecret as stored.
        /// </summary>
        private PortalViewModel SetViewModelPortal(PortalConfiguration configuration, CustomSettings customSettings)
        {
            return new PortalViewModel
            {
                Authority = configuration.Authority,
                ClientId = configuration.ClientId,
                ClientSecret = configuration.ClientSecret,
                DisableSelfService = configuration.DisableSelfService,
                LoginButtonName = configuration.LoginButtonName,
                OIDCAuthentication = configuration.OIDCAuthentication,
                SessionTimeout = configuration.SessionTimeout,
                UserChangePassword = configuration.UserChangePassword,
                UserRestore = configuration.UserRestore,
                UserMigrate = configuration.UserMigrate,
                UserRebuild = configuration.UserRebuild,
                DisableScheduler = configuration.DisableScheduler,
                ActivityReporting = configuration.ActivityReporting,
                ReportEmail = configuration.ReportEmail,
                RetentionDays = configuration.RetentionDays,
                ShowAuditLog = customSettings.ShowAuditLog,
                EventsToDisplay = customSettings.EventsToDisplay,
                ProxyAddress = configuration.ProxyAddress,
                UseSystemProxy = configuration.UseSystemProxy,
                Wsus = configuration.Wsus,
                WsusHttps = configuration.WsusHttps,
                WsusPort = configuration.WsusPort,
                WsusUrl = configuration.WsusUrl
            };
        }

        private async Task UpdateLicensingConfiguration(PortalConfiguration configuration, LicenseInformation licenseInformation)
        {
            // Set first on every call, so the checks below compare against the count just
            // reported.
            configuration.LicenseCount = licenseInformation.Purchased;
            // A valid report renews the expiry one month ahead and stores fresh fingerprints: Hash
            // gets the expiry's day of year and Salt the purchased count, both encrypted by their
            // setters.
            if (licenseInformation.Valid)
            {
                configuration.isValid = true;
                configuration.ExpiryTime = DateTime.Now.AddMonths(1);
                configuration.HashDecrypted = (configuration.ExpiryTime.DayOfYear).ToString();
                configuration.SaltDecrypted = (licenseInformation.Purchased).ToString();
                configuration.UpdateTime = DateTime.Now;
            }
            else
            {
                // Salt holds the count stored at the last valid check. Because LicenseCount now
                // holds the new report, a different purchased count, say 50 then 60, triggers this
                // audit and the file line.
                if (configuration.SaltDecrypted != configuration.LicenseCount.ToString())
                {
                    AddAudit("Check License Failed", "System Disabled", "User count has been manually changed in database");
                    _amazonCoreService.WriteToFile("Check License failed 5050 System Disabled UserCount manually changed in DB " + DateTime.Now.ToString());
                    configuration.isValid = false;
                    configuration.UpdateTime = DateTime.Now;
                }
                // Compares the stored day of year with ExpiryTime's. If the last valid check
                // stored 41 and ExpiryTime now falls on day 51, the strings differ.
                if (configuration.HashDecrypted != configuration.ExpiryTime.DayOfYear.ToString())
                {
                    AddAudit("Check License failed 5062", "System Disabled", "Expiry Date manually changed in DB");
                    _amazonCoreService.WriteToFile("Check License failed 5058 System Disabled Expiry Date manually changed in DB " + DateTime.Now.ToString());
                    configuration.isValid = false;
                    configuration.UpdateTime = DateTime.Now;

                }
                // This test runs last in the invalid branch, so its assignment decides the final
                // isValid: false once the expiry has passed, otherwise true, with a warning audit
                // giving the stop time.
                if (configuration.ExpiryTime <= DateTime.Now)
                {
                    configuration.isValid = false;
                    AddAudit("Check License failed 4690", "Warning", "System expired on " + configuration.ExpiryTime);
                }
                else
                {
                    configuration.isValid = true;
                    AddAudit("Check License failed 4690", "Warning", "System will stop working on " + configuration.ExpiryTime);
                }
                configuration.UpdateTime = DateTime.Now;
            }
            // Saved on both branches, so every call writes the configuration.
            await _configurationService.UpdateConfiguration(configuration);
        }

        public async Task<IActionResult> TestSmtp()
        {
            try
            {
                var configuration = await _configurationService.GetConfiguration();
                // Sends the test message from FromEmail to the same address, using the saved
                // settings rather than any unsaved form values.
                using var mailMessage = new System.Net.Mail.MailMessage(configuration.FromEmail, configuration.FromEmail)
                {
                    Subject = "WSM SMTP Test",
                    Body = "Testing SMTP configuration for WorkSpaces Manager"
                };
                // Delivery goes through the core service; reaching the next line counts as
                // success.
                _amazonCoreService.SendEmail(mailMessage);
                return Content("<span class=\"text-success\">SMTP test succeeded");
            }
            catch (Exception ex)
            {
                // Failures are logged with the exception and reported inline as HTML text
                // containing the message.
                _loggingService.CreateLog(ex.Message, nameof(ConfigurationController), nameof(TestSmtp), LoggingSeverity.Error, ex);
                return Content("<span class=\"text-danger\">SMTP test failed: " + ex.Message + ". The issue has been logged</span>");
            }
        }

        public async Task<IActionResult> ValidateActiveDirectory()
        {
            return View();
        }

        /// <summary>
        /// Loads the setup errors from the service for this partial; the plain
        /// ValidateActiveDirectory view is returned with no model.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ValidateActiveDirectoryAjax()
        {
            var model = new ValidateActiveDirectoryViewModel
            {
                SetupErrors = await _configurationService.ValidateActiveDirectory()
            };

            return PartialView(model);
        }

        /// <summary>
        /// Saves the posted configuration as bound, with no checks in this action.
        /// </summary>
        public async Task AddWorkspaceWebLogConfiguration(WorkspacesWebConfiguration model)
        {
            await _workspaceWebService.AddWorkspacesWebConfiguration(model);
        }
    }
}
