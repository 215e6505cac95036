/*
 * Stores and reads the portal's configuration records (AWS accounts, directory accounts, tag names
 * and values, auto-provision profiles and their tags, custom passwords, portal configuration and
 * custom settings) through Entity Framework Core, and runs Active Directory setup checks. Each
 * method creates its own context from the injected factory and disposes it before returning, so no
 * context is shared between calls and every returned entity is untracked. Update methods reattach
 * such detached objects by marking them Modified. ValidateActiveDirectory first runs the user
 * tests, then takes each WorkSpaces directory from the core service, looks up its local rows, and
 * asks WorkSpaces for its default OU through GetComputerOuFromAWS. It then runs the computer tests
 * only when the account is AD-integrated and an OU came back.
 */
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.AmazonWsm;
using Services.Validators;
using System.Linq.Expressions;

namespace Services
{
    public class ConfigurationService : IConfigurationService
    {
        public ConfigurationService(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService)
        {
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
        }

        private IAmazonCoreService _amazonCoreService { get; set; }

        /// <summary>
        /// Every method calls CreateDbContext on this factory instead of holding a context, so
        /// concurrent callers never share change tracking.
        /// </summary>
        private IDbContextFactory<WsmContext> _contextFactory { get; set; }

        /// <summary>
        /// SaveChangesAsync writes any database-generated key back onto the same instance, so the
        /// caller gets its own object back, now carrying its stored Id.
        /// </summary>
        public async Task<AutoProvision> AddAutoProvisionProfile(AutoProvision profile)
        {
            using var db = _contextFactory.CreateDbContext();
            await db.AutoProvision.AddAsync(profile);
            await db.SaveChangesAsync();
            return profile;
        }

        public async Task AddAwsAccount(AWSAccount account)
        {
            using var db = _contextFactory.CreateDbContext();
            db.AWSAccounts.Add(account);
            await db.SaveChangesAsync();

        }

        public async Task AddConfiguration(PortalConfiguration configuration)
        {
            // Both await using and using dispose the context when the method ends; the awaited
            // form disposes it asynchronously.
            await using var db = _contextFactory.CreateDbContext();
            db.PortalConfiguration.Add(configuration);
            await db.SaveChangesAsync();
        }

        public async Task<CustomPassword> AddCustomPassword(CustomPassword customPassword)
        {
            using var db = _contextFactory.CreateDbContext();
            db.CustomPasswords.Add(customPassword);
            await db.SaveChangesAsync();
            return customPassword;
        }

        public async Task AddCustomSettings(CustomSettings configuration)
        {
            await using var db = _contextFactory.CreateDbContext();
            db.CustomSettings.Add(configuration);
            await db.SaveChangesAsync();
        }

        public async Task<DirectoryAccount> AddDirectoryAccount(DirectoryAccount directoryAccount)
        {
            using var db = _contextFactory.CreateDbContext();
            db.DirectoryAccounts.Add(directoryAccount);
            await db.SaveChangesAsync();
            return directoryAccount;
        }

        public async Task AddProfileTag(AutoProvisionTag autoProvisionTag)
        {
            using var db = _contextFactory.CreateDbContext();
            db.AutoProvisionTags.Add(autoProvisionTag);
            await db.SaveChangesAsync();
        }

        public async Task<TagName> AddTagName(TagName tagName)
        {
            using var db = _contextFactory.CreateDbContext();
            db.TagNames.Add(tagName);
            await db.SaveChangesAsync();
            return tagName;
        }

        public async Task<TagValue> AddTagValue(TagValue tagValue)
        {
            using var db = _contextFactory.CreateDbContext();
            db.TagValues.Add(tagValue);
            await db.SaveChangesAsync();
            return tagValue;
        }

        /// <summary>
        /// The row is loaded first so the context tracks it; Remove then marks that tracked entity
        /// Deleted and SaveChangesAsync issues the delete.
        /// </summary>
        public async Task DeleteCustomPassword(int id)
        {
            using var db = _contextFactory.CreateDbContext();

            var deletedCustomPassword = await db.CustomPasswords.FirstOrDefaultAsync(x => x.Id == id);
            db.CustomPasswords.Remove(deletedCustomPassword);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Returns null when no profile has this Id; the context is disposed on return, so later
        /// edits need UpdateAutoProvisionProfile to be saved.
        /// </summary>
        public async Task<AutoProvision> GetAutoProvisionProfile(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.AutoProvision.FirstOrDefaultAsync(x => x.Id == id);
        }

        public async Task<List<AutoProvision>> GetAutoProvisionProfiles()
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.AutoProvision.ToListAsync();
        }

        public async Task<List<AutoProvisionTag>> GetAutoProvisionTags(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.AutoProvisionTags.Where(x => x.ProfileId == id).ToListAsync();
        }

        public async Task<AWSAccount> GetAwsAccount(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.AWSAccounts.FirstOrDefaultAsync(x => x.Id == id);
        }

        /// <summary>
        /// Synchronous lookup by the account's string AccountId rather than by the integer key used
        /// in the async overload.
        /// </summary>
        public AWSAccount GetAwsAccount(string accountId)
        {
            using var db = _contextFactory.CreateDbContext();
            return db.AWSAccounts.FirstOrDefault(x => x.AccountId == accountId);
        }

        /// <summary>
        /// Takes the first row with no ordering and returns null if the table is empty;
        /// UpdateAutoDeleteEnabledDate and ValidateActiveDirectory read the same row this way.
        /// </summary>
        public async Task<PortalConfiguration> GetConfiguration()
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.PortalConfiguration.FirstOrDefaultAsync();
        }

        public async Task<CustomPassword> GetCustomPassword(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.CustomPasswords.FirstOrDefaultAsync(x => x.Id == id);
        }

        public async Task<List<CustomPassword>> GetCustomPasswords()
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.CustomPasswords.ToListAsync();
        }

        /// <summary>
        /// Unlike the other getters, this never returns null: on an empty table the first call
        /// inserts a default row, and later calls read that stored row.
        /// </summary>
        public async Task<CustomSettings> GetCustomSettings()
        {
            using var db = _contextFactory.CreateDbContext();
            var customSettings = await db.CustomSettings.FirstOrDefaultAsync();
            if (customSettings == null)
            {

                // LogLevel is kept as the integer of the logging enum, so Warning is stored as 3;
                // the expiry period defaults to 7 and both simulate flags default to false.
                customSettings = new CustomSettings()
                {
                    PasswordExpiryDays = 7,
                    PasswordExpirySimulate = false,
                    LogLevel = (int)Microsoft.Extensions.Logging.LogLevel.Warning,
                    AutoDeleteSimulate = false,
                    NonWorkSpacePasswordReminder = false,
                    DisplayRealName = true

                };

                await db.CustomSettings.AddAsync(customSettings);
                await db.SaveChangesAsync();
            }

            return customSettings;
        }

        /// <summary>
        /// Matches on Domain exactly; if several rows share a domain, whichever the database yields
        /// first is returned.
        /// </summary>
        public DirectoryAccount GetDirectoryAccount(string searchDomain)
        {
            using var db = _contextFactory.CreateDbContext();
            return db.DirectoryAccounts.FirstOrDefault(x => x.Domain == searchDomain);
        }

        public async Task<DirectoryAccount> GetDirectoryAccount(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.Id == id);
        }

        public async Task<DirectoryAccount> GetDirectoryAccountByDirectoryId(string directoryId)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == directoryId);
        }

        public async Task<DirectoryAccount> GetDirectoryAccountByNetbios(string netbios)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.NetBios == netbios);
        }

        /// <summary>
        /// Only this list skips rows with Hide set and sorts by Domain; the single-row lookups
        /// above return hidden accounts too.
        /// </summary>
        public async Task<List<DirectoryAccount>> GetDirectoryAccounts()
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.DirectoryAccounts.Where(x => !x.Hide).OrderBy(x => x.Domain).ToListAsync();
        }

        public async Task<EmailTemplate> GetEmailTemplate(string templateName)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == templateName);
        }

        public async Task<TagName> GetTagName(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.TagNames.FirstOrDefaultAsync(x => x.Id == id);
        }

        public async Task<List<TagName>> GetTagNames()
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.TagNames.OrderBy(x => x.Name).ToListAsync();
        }

        /// <summary>
        /// The id here is the parent TagNameId, not a TagValue key, so it returns all values under
        /// one tag name in Value order.
        /// </summary>
        public async Task<List<TagValue>> GetTagValues(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.TagValues.Where(x => x.TagNameId == id).OrderBy(x => x.Value).ToListAsync();
        }

        /// <summary>
        /// Same load-then-remove pattern as DeleteCustomPassword; the removal methods below repeat
        /// it for their own tables.
        /// </summary>
        public async Task RemoveAwsAccount(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            var deletedAccount = await db.AWSAccounts.FirstOrDefaultAsync(x => x.Id == id);

            db.AWSAccounts.Remove(deletedAccount);
            await db.SaveChangesAsync();
        }

        public async Task RemoveDirectoryAccount(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            var deletedDirectoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.Id == id);
            db.DirectoryAccounts.Remove(deletedDirectoryAccount);
            await db.SaveChangesAsync();
        }

        public async Task RemoveProfile(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            var deletedProfile = await db.AutoProvision.FirstOrDefaultAsync(x => x.Id == id);

            db.AutoProvision.Remove(deletedProfile);
            await db.SaveChangesAsync();
        }

        public async Task RemoveProfileTag(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            var deletedProfileTag = await db.AutoProvisionTags.FirstOrDefaultAsync(x => x.Id == id);

            db.AutoProvisionTags.Remove(deletedProfileTag);
            await db.SaveChangesAsync();
        }

        public async Task RemoveTagName(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            var deletedTagName = await db.TagNames.FirstOrDefaultAsync(x => x.Id == id);

            db.TagNames.Remove(deletedTagName);
            await db.SaveChangesAsync();
        }

        public async Task RemoveTagValue(int id)
        {
            using var db = _contextFactory.CreateDbContext();
            var deletedTagValue = await db.TagValues.FirstOrDefaultAsync(x => x.Id == id);

            db.TagValues.Remove(deletedTagValue);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Assigns the given account id to every directory, bundle, image and directory-workspace
        /// row that has no account yet. It also links unlinked hour rows to their directory
        /// workspace.
        /// </summary>
        public void UpdateAccountId(string accountId)
        {
            using var db = _contextFactory.CreateDbContext();
            // All rows are loaded and tracked first, so the ForEach assignments below are picked
            // up by the single SaveChanges at the end.
            var directories = db.Directories.Where(x => x.AccountId == null).ToList();
            var bundles = db.Bundles.Where(x => x.AccountId == null).ToList();
            var images = db.Images.Where(x => x.Account == null).ToList();
            var dwspaces = db.DirectoryWorkspaces.Where(x => x.Account == null).ToList();
            // Hour rows are selected by a missing WorkSpaceDirectoryId, not by a missing
            // AccountId, so an hour already linked keeps its existing account.
            var hours = db.Hours.Where(x => x.WorkSpaceDirectoryId == null).ToList();

            directories.ForEach(x => x.AccountId = accountId);
            bundles.ForEach(x => x.AccountId = accountId);
            images.ForEach(x => x.Account = accountId);
            dwspaces.ForEach(x => x.Account = accountId);

            foreach (var h in hours)
            {
                // This query runs once per hour row. Because the workspace rows are already
                // tracked, EF returns those same instances. For example, an hour with WorkspaceID
                // "ws-1" gets the DirectoryWorkspaceId of the row whose WorkSpId is "ws-1".
                var w = db.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == h.WorkspaceID);
                // Hours with no matching workspace are left with both WorkSpaceDirectoryId and
                // AccountId unchanged, so a later call selects them again.
                if (w != null)
                {
                    h.WorkSpaceDirectoryId = w.DirectoryWorkspaceId;
                    h.AccountId = accountId;
                }


            }

            // One save call commits every assignment made above together.
            db.SaveChanges();
        }

        /// <summary>
        /// Does nothing when no configuration row exists; otherwise the tracked first row gets only
        /// this property changed and saved.
        /// </summary>
        public async Task UpdateAutoDeleteEnabledDate(DateTime newDate)
        {
            using var db = _contextFactory.CreateDbContext();
            var config = await db.PortalConfiguration.FirstOrDefaultAsync();
            if (config != null)
            {
                config.AutoDeleteEnabledDate = newDate;
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Setting the state to Modified marks every property changed, so all columns are written
        /// from the passed object. Any field the caller left at its default overwrites the stored
        /// value; the update methods below work the same way.
        /// </summary>
        public async Task UpdateAutoProvisionProfile(AutoProvision profile)
        {
            using var db = _contextFactory.CreateDbContext();
            db.Entry(profile).State = EntityState.Modified;
            await db.SaveChangesAsync();
        }

        public async Task UpdateAwsAccount(AWSAccount account)
        {
            using var db = _contextFactory.CreateDbContext();
            db.Entry(account).State = EntityState.Modified;
            await db.SaveChangesAsync();
        }

        public async Task UpdateConfiguration(PortalConfiguration configuration)
        {
            using var db = _contextFactory.CreateDbContext();
            db.Entry(configuration).State = EntityState.Modified;
            await db.SaveChangesAsync();
        }

        public async Task<CustomPassword> UpdateCustomPassword(CustomPassword customPassword)
        {
            using var db = _contextFactory.CreateDbContext();
            db.Entry(customPassword).State = EntityState.Modified;
            await db.SaveChangesAsync();
            return customPassword;
        }

        public async Task UpdateCustomSettings(CustomSettings customSettings)
        {
            using var db = _contextFactory.CreateDbContext();
            db.Entry(customSettings).State = EntityState.Modified;
            await db.SaveChangesAsync();
        }

        public async Task<DirectoryAccount> UpdateDirectoryAccount(DirectoryAccount directoryAccount)
        {
            using var db = _contextFactory.CreateDbContext();
            db.Entry(directoryAccount).State = EntityState.Modified;
            await db.SaveChangesAsync();
            return directoryAccount;
        }

        public async Task<List<Models.Dto.SetupError>> ValidateActiveDirectory()
        {
            // Gathers one SetupError entry per test that ran, plus entries for tests that could
            // not run.
            var s = new List<Models.Dto.SetupError>();
            using var db = _contextFactory.CreateDbContext();

            // The validator receives this method's context, which stays open until the whole loop
            // below finishes.
            var validator = new ActiveDirectoryValidator(_amazonCoreService, db);
            // GetConfiguration opens its own separate context; the same settings object is passed
            // to every test.
            var settings = await GetConfiguration();


            // If the create-user test throws, the delete-user test is skipped and a single "AD
            // Account Test" entry with the exception message replaces both.
            try
            {
                s.Add(await validator.TestCreateUserAsync(settings));
                s.Add(await validator.TestDeleteUserAsync(settings));

            }
            catch (Exception ex)
            {
                s.Add(new Models.Dto.SetupError { Test = "AD Account Test", Error = ex.Message });
            }

            // The directory loop starts only after this pause, so each call takes at least three
            // seconds.
            await Task.Delay(3000);

            List<WorkspaceDirectory> wsdirectories = await _amazonCoreService.GetDirectories();

            foreach (WorkspaceDirectory workspaceDirectory in wsdirectories)
            {
                try
                {
                    // If no local Directory or AWSAccount row matches, the dereferences that
                    // follow throw. The catch below only writes to the log file, so that directory
                    // adds no entry to the result.
                    Models.Directory directory = await db.Directories.FirstOrDefaultAsync(x => x.DirectoryId == workspaceDirectory.DirectoryId);
                    DirectoryAccount directoryAccount = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == workspaceDirectory.DirectoryId);
                    AWSAccount awsacc = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == directory.AccountId);
                    bool adintegrated = awsacc.ADIntegrated;

                    (string computerOu, bool adpathRetrieved) = await GetComputerOuFromAWS(directory, awsacc);

                    // Three outcomes: AD-integrated with an OU adds create and delete results; no
                    // OU adds one "not performed" entry whatever the AD flag; not integrated but
                    // with an OU adds nothing.
                    if (adintegrated && adpathRetrieved)
                    {
                        s.Add(await validator.TestCreateComputerAsync(directoryAccount, computerOu, settings));
                        // The delete test runs three seconds after the create test on the same OU.
                        await Task.Delay(3000);
                        s.Add(await validator.TestDeleteComputerAsync(directoryAccount, computerOu, settings));

                    }
                    else
                    {
                        if (!adpathRetrieved)
                        { s.Add(new Models.Dto.SetupError { Test = "Test Create Computer", Error = "There is no target OU specified for DirectoryId " + workspaceDirectory.DirectoryId + ". Test not performed." }); }
                    }



                }

                catch (Exception ex)
                {
                    // Failures are logged with the directory id and the loop moves on to the next
                    // directory, so one broken directory does not stop the rest.
                    _amazonCoreService.WriteToFile($"AD Test Error AC 4878 {workspaceDirectory.DirectoryId}. Test exception." + ex.Message + DateTime.Now.ToString());

                }
            }

            return s;
        }

        /// <summary>
        /// Returns the directory's default OU as configured in WorkSpaces and a flag that is true
        /// only when that OU is non-empty. Every exception is caught here, so a failure yields the
        /// flag false.
        /// </summary>
        private async Task<(string computerOu, bool adpathRetrieved)> GetComputerOuFromAWS(Models.Directory directory, AWSAccount awsacc)
        {
            String computerOu = "";
            bool adpathRetrieved = false;
            List<string> directoryId = new List<string>();
            directoryId.Add(directory.DirectoryId);



            try
            {
                // The client uses the directory's own region, and the SDK retries retryable errors
                // up to five times before the call throws.
                var amazonWorkSpacesConfig = new AmazonWorkSpacesConfig
                {
                    MaxErrorRetry = 5,
                    RegionEndpoint =
                                         Amazon.RegionEndpoint.GetBySystemName(directory.DirectoryRegion)
                };




                AmazonWorkSpacesClient client = new AmazonWorkSpacesClient(amazonWorkSpacesConfig);
                // Master accounts use the default credential chain. Other accounts get credentials
                // from assuming the account's stored role, so the first client is disposed and
                // replaced.
                if (!awsacc.MasterAccount)
                {
                    client.Dispose();
                    var credentials = await _amazonCoreService.AssumeRole(directory.AccountId, awsacc.RoleToAssum);
                    client = new AmazonWorkSpacesClient(credentials, amazonWorkSpacesConfig);
                }
                // Disposes whichever client ends up in use when the method returns.
                using var activeClient = client;


                // Only one directory id is asked for, so one result at most is needed.
                var request = new DescribeWorkspaceDirectoriesRequest
                {
                    DirectoryIds = directoryId,
                    Limit = 1,

                };


                DescribeWorkspaceDirectoriesResponse response = await client.DescribeWorkspaceDirectoriesAsync(request);
                // Null-conditional access yields null when no directory or creation properties
                // come back; the flag then stays false.
                computerOu = response.Directories.FirstOrDefault()?.WorkspaceCreationProperties?.DefaultOu;


                if (!string.IsNullOrEmpty(computerOu))
                {
                    adpathRetrieved = true;
                }
            }
            catch (Exception ex)
            {
                {
                    _amazonCoreService.WriteToFile("AD Test Error AC4738 " + ex.Message + " " + DateTime.Now.ToString());

                }
            }

            return (computerOu, adpathRetrieved);
        }

    }
}
