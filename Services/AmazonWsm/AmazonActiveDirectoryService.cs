/*
 * Reads Active Directory user details and Amazon KMS key aliases for the portal's directories, and
 * writes AD state back into the WorkSpace and user tables. Every AD method first picks bind
 * credentials the same way: when PortalConfiguration.Forest is set, they come from the
 * DirectoryAccounts row for the directory, otherwise from the single portal-wide AD account in
 * PortalConfiguration. FetchDirectoryUsers and UpdateWorkspaceUser work on a context the caller
 * supplies, while the other methods open and dispose their own through the context factory.
 * UpdateOrphans walks every AD-integrated account and marks each WorkSpace orphaned or not by
 * whether its username still resolves in AD. GetKMSKeys builds on GetKMSClient, which swaps in
 * assumed-role credentials for non-master accounts.
 */
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using DocumentFormat.OpenXml.Presentation;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Models.Context;
using Models.Dto;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Stateless apart from its injected services, so any instance can serve any directory;
    /// credentials are re-read from the database on every call rather than cached.
    /// </summary>
    public class AmazonActiveDirectoryService
    {
        /// <summary>
        /// Used by the methods that own their own unit of work; each call creates a fresh context
        /// and disposes it before returning.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        /// <summary>
        /// Supplies file logging, audit entries and role assumption for member accounts.
        /// </summary>
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly ILoggingService _loggingService;
        /// <summary>
        /// Dependency-injection constructor that stores the three services as given.
        /// </summary>
        public AmazonActiveDirectoryService(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService, ILoggingService loggingService)
        {
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
            _loggingService = loggingService;
        }
        /// <summary>
        /// Resolves a single AD account and maps it into an ADUser whose UserName is prefixed with
        /// the NetBIOS name used to bind. Any exception during configuration lookup, binding or
        /// mapping is logged and an empty ADUser is returned, so callers must check its fields
        /// rather than expect null.
        /// </summary>
        public ADUser FindADUser(string searchQuery, string directoryid)
        {
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    // Only the first PortalConfiguration row is read; the Forest flag on it
                    // decides which credential source applies for the rest of the method.
                    var config = db.PortalConfiguration.FirstOrDefault();
                    var netbios = "";
                    var ADPassword = "";
                    var aduser = "";
                    if (config.Forest)
                    {
                        // In forest mode the bind account, its decrypted password and the NetBIOS
                        // name all come from the directory-specific row matched on directoryid.
                        var directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryid);
                        aduser=directoryAccount.Account;
                        ADPassword = directoryAccount.PasswordDecrypted;
                        netbios =directoryAccount.NetBios;
                    }
                    else
                    {
                        netbios = config.NetBiosName;
                        aduser = config.ADUser;
                        ADPassword = config.ADPwdDecrypted;
                    }                   
                    var samAccountName = searchQuery.Substring(searchQuery.LastIndexOf("\\") + 1);
                    // Binds to the domain by NetBIOS name using the selected service account; both
                    // the context and the found principal are disposed when the method leaves the
                    // using block.
                    using var principalContext = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, netbios, aduser, ADPassword);
                    using UserPrincipal user = UserPrincipal.FindByIdentity(principalContext, samAccountName);
                    // The returned UserName is rebuilt as NETBIOS\samAccountName from the bound
                    // domain, not copied from the query, so a query with a different or missing
                    // domain prefix still yields the canonical form.
                    var aduser1 = new ADUser
                    {
                        UserName = netbios + "\\" + user.SamAccountName,
                        DisplayName = user.DisplayName,
                        FirstName = user.GivenName,
                        LastName = user.Surname,
                        Email=user.EmailAddress
                    };
                    return aduser1;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only through the logging service here, with no file entry.
                _loggingService.CreateLog(ex.Message, "AmazonActiveDirectoryService", "FindADUser", Models.LoggingSeverity.Error, ex, Models.LogSource.Services);
                // An empty object rather than null is the failure signal for this method.
                return new ADUser();
            }
            
        }
        /// <summary>
        /// Lists all user objects in a directory through a paged LDAP search and returns them keyed
        /// by sAMAccountName. It returns an empty dictionary when the directory's AWS account is
        /// not AD-integrated, and null when any exception occurs. The supplied context is used only
        /// for reads and is not disposed here.
        /// </summary>
        public Dictionary<string, UserPrincipalDto> FetchDirectoryUsers(WsmContext db, string directoryId)
        {
            try
            {          


                var config = db.PortalConfiguration.FirstOrDefault();
                // The directory row supplies both the AWS account to check for AD integration and
                // the DirectoryName used as the LDAP host.
                var directory = db.Directories.FirstOrDefault(x => x.DirectoryId == directoryId);
                var account = db.AWSAccounts.FirstOrDefault(x => x.AccountId == directory.AccountId);
                var adIntegrated = account.ADIntegrated;
                var users = new Dictionary<string, UserPrincipalDto>();
                string ADPassword, aduser;
                // The credential choice mirrors FindADUser, but the null-conditional reads mean a
                // missing DirectoryAccounts row gives null credentials instead of throwing at this
                // point.
                if (config.Forest)
                {
                    var directoryaccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryId);
                    var netbios = directoryaccount?.NetBios;
                    ADPassword = directoryaccount?.PasswordDecrypted;
                    aduser = directoryaccount?.Account;
                }
                else
                {
                    var netbios = config.NetBiosName;
                    ADPassword = config.ADPwdDecrypted;
                    aduser = config.ADUser;
                }
                // Non-integrated accounts skip all LDAP work and fall through to return the
                // still-empty dictionary.
                if (adIntegrated)
                {
                    using (var principalContext = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, directory.DirectoryName, aduser, ADPassword))
                    {
                        using (var searcher = new System.DirectoryServices.DirectorySearcher(new System.DirectoryServices.DirectoryEntry($"LDAP://{directory.DirectoryName}", aduser, ADPassword)))
                        {
                            searcher.Filter = "(objectClass=user)";
                            // A non-zero PageSize makes the searcher request results in pages of
                            // 1000, so directories larger than the server's per-query limit are
                            // still returned in full by FindAll.
                            searcher.PageSize = 1000;
                            // Only these five attributes are fetched, which keeps each result
                            // small; any other attribute read from a result would come back empty.
                            searcher.PropertiesToLoad.Add("sAMAccountName");
                            searcher.PropertiesToLoad.Add("mail");
                            searcher.PropertiesToLoad.Add("givenName");
                            searcher.PropertiesToLoad.Add("sn");
                            searcher.PropertiesToLoad.Add("userAccountControl");
                            using (var searchResults = searcher.FindAll())
                            {
                                foreach (SearchResult result in searchResults)
                                {
                                    // Each attribute is multi-valued in the result collection, so
                                    // the first value is taken when present and an empty string
                                    // otherwise; entries without a sAMAccountName are skipped
                                    // entirely.
                                    var username = result.Properties["sAMAccountName"].Count > 0 ? result.Properties["sAMAccountName"][0].ToString() : string.Empty;
                                    if (!string.IsNullOrEmpty(username))
                                    {
                                        var emailAddress = result.Properties["mail"].Count > 0 ? result.Properties["mail"][0].ToString() : string.Empty;
                                        var givenName = result.Properties["givenName"].Count > 0 ? result.Properties["givenName"][0].ToString() : string.Empty;
                                        var surname = result.Properties["sn"].Count > 0 ? result.Properties["sn"][0].ToString() : string.Empty;
                                        // A missing userAccountControl is treated as 0, which the
                                        // next line reads as enabled.
                                        var userAccountControl = result.Properties["userAccountControl"].Count > 0 ? (int)result.Properties["userAccountControl"][0] : 0;
                                        // Bit 0x2 set means disabled under this test: a value of
                                        // 514 (512 + 2) gives enabled false, while 512 gives
                                        // enabled true.
                                        var enabled = (userAccountControl & 0x2) == 0;
                                        // Indexer assignment means that if two results share a
                                        // sAMAccountName the later one silently replaces the
                                        // earlier rather than throwing as Add would.
                                        users[username] = new UserPrincipalDto
                                        {
                                            Username = username,
                                            EmailAddress = emailAddress,
                                            GivenName = givenName,
                                            Surname = surname,
                                            Enabled = enabled
                                        };
                                    }
                                }
                            }
                        }
                    }

                }
                return users;
            }
            catch (Exception ex)
            {
                // The file entry carries a fixed code prefix and a timestamp so it can be matched
                // to the logging-service record written next.
                _amazonCoreService.WriteToFile($@"AADS170 Unable to fetch AD Users collection Error: {ex.Message} {DateTime.Now}");
                _loggingService.CreateLog(ex.Message, "AmazonActiveDirectoryService", "FetchDirectoryUsers", Models.LoggingSeverity.Error, ex, Models.LogSource.Services);

            }
            // Reached only after the catch block, so null distinguishes a failed fetch from an
            // empty directory.
            return null;


        }
        /// <summary>
        /// Copies one AD user's details onto the matching WorkSpace row and the matching portal
        /// user, then saves both changes in a single SaveChanges on the caller's context. Nothing
        /// is caught here, so database errors reach the caller.
        /// </summary>
        public void UpdateWorkspaceUser(WsmContext db, string directoryId, UserPrincipalDto adUser, string username)
        {
            // The WorkSpace is matched on the exact username string and the directory together;
            // when none matches, only the portal user update below can happen.
            var directoryworkspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.Username == username && x.DirectoryId == directoryId);
            if (directoryworkspace != null)
            {
                directoryworkspace.Email = adUser.EmailAddress;
                directoryworkspace.GivenName = adUser.GivenName;
                directoryworkspace.Surname = adUser.Surname;
                directoryworkspace.ADEnabled = adUser.Enabled;
                // Every update also resets the reboot schedule to hour 3 and a 03:00 time,
                // overwriting any value previously stored on the row.
                directoryworkspace.Reboothour = 3;
                directoryworkspace.RebootTime = new TimeSpan(3, 0, 0);
            }
            // Users are matched by email address, so an AD entry without an email never touches
            // the Users table.
            var user = string.IsNullOrEmpty(adUser.EmailAddress) ? null : db.Users.FirstOrDefault(x => x.Email == adUser.EmailAddress);
            if (user != null)
            {
                user.FirstName = adUser.GivenName;
                user.LastName = adUser.Surname;
                // samAccountName receives the bare AD username from the DTO, without any domain
                // prefix.
                user.samAccountName = adUser.Username;
            }
            // Called even when neither row matched, in which case there are no tracked changes to
            // write.
            db.SaveChanges();

        }
        /// <summary>
        /// Refreshes one WorkSpace and its portal user from a live AD lookup, owning its own
        /// context. Lookups only run for AD-integrated accounts, and nothing is written unless the
        /// AD user exists and has a non-empty email; any exception is logged to file and to the
        /// logging service and then swallowed.
        /// </summary>
        public void UpdateFromADUser(string username, string directoryid)
        {

            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    var config = db.PortalConfiguration.FirstOrDefault();
                    var ADPassword = "";
                    var aduser = "";
                    var directory = db.Directories.FirstOrDefault(x => x.DirectoryId == directoryid);
                    var account = db.AWSAccounts.FirstOrDefault(x => x.AccountId == directory.AccountId);
                    var adIntegrated = account.ADIntegrated;
                    // Same credential selection as the other AD methods; the NetBIOS values
                    // assigned here are not used, because the bind below targets DirectoryName.
                    if (config.Forest)
                    {
                        var directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryid);
                        aduser = directoryAccount?.Account;
                        ADPassword = directoryAccount?.PasswordDecrypted;
                        var netbios = directoryAccount?.NetBios;

                    }
                    else
                    {
                        var netbios = config.NetBiosName;
                        aduser = config.ADUser;
                        ADPassword = config.ADPwdDecrypted;
                    }
                    if (adIntegrated)
                    {
                        var samAccountName = username.Substring(username.LastIndexOf("\\") + 1);
                        using PrincipalContext context = new PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, directory.DirectoryName, aduser, ADPassword);
                        using UserPrincipal currentUser = UserPrincipal.FindByIdentity(context, samAccountName);
                        // An AD user with no email is treated the same as one not found, leaving
                        // both tables unchanged.
                        if (currentUser != null && !string.IsNullOrEmpty(currentUser.EmailAddress))
                        {
                            var dworkspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.Username == username && x.DirectoryId == directoryid);
                            if (dworkspace != null)
                            {
                                dworkspace.Email = currentUser.EmailAddress;
                                dworkspace.GivenName = currentUser.GivenName;
                                dworkspace.Surname = currentUser.Surname;
                                // Enabled is nullable on UserPrincipal and is copied as-is into
                                // ADEnabled.
                                dworkspace.ADEnabled = currentUser.Enabled;
                                dworkspace.Reboothour = 3;
                                dworkspace.RebootTime = new TimeSpan(3, 0, 0);
                                // Saved immediately, so the WorkSpace change persists even if the
                                // portal user update that follows throws.
                                db.SaveChanges();
                            }
                            // The portal user is looked up by the email AD returned, which may
                            // differ from the email previously stored on the WorkSpace.
                            var user = db.Users.FirstOrDefault(x => x.Email == currentUser.EmailAddress);
                            if (user != null)
                            {
                                user.FirstName = currentUser.GivenName;
                                user.LastName = currentUser.Surname;
                                // Unlike UpdateWorkspaceUser, the value comes from the principal's
                                // own SamAccountName property.
                                user.samAccountName = currentUser.SamAccountName;
                                db.SaveChanges();
                            }
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // Only the username and message are recorded; the exception is not rethrown, so
                // callers cannot tell success from failure.
                _amazonCoreService.WriteToFile("AS8469 Error Updating " + username + " details from AD " + ex.Message + DateTime.Now.ToString());
                _loggingService.CreateLog(ex.Message, "AmazonActiveDirectoryService", "UpdateFromADUser", Models.LoggingSeverity.Error, ex, Models.LogSource.Services);
               
            }

        }
        /// <summary>
        /// Rechecks every WorkSpace under AD-integrated accounts against AD and sets its Orphaned
        /// flag, State and ADEnabled accordingly; username identifies who triggered the run in
        /// audit entries. It always returns true, including when individual directories fail.
        /// </summary>
        public bool UpdateOrphans(string username)
        {
            //Update orphans from AD Records
            _amazonCoreService.WriteToFile("AS6996 Update orphans Starting " + DateTime.Now.ToString());
            _loggingService.CreateLog("Update orphans starting", "AmazonActiveDirectoryService", "UpdateOrphans", Models.LoggingSeverity.Info, null, Models.LogSource.Services);
            using (var db = _contextFactory.CreateDbContext())
            {
                // Accounts are loaded into a list first so the tracked context can be saved
                // repeatedly inside the loop.
                var accounts = db.AWSAccounts.Where(x => x.ADIntegrated).ToList();
                foreach (var account in accounts)
                {
                    var directoryworkspacelist = db.DirectoryWorkspaces.Where(x => x.Account == account.AccountId).ToList();
                    // All WorkSpaces of the account are cleared of the orphan flag before
                    // checking, so any WorkSpace skipped later, for example after a credential
                    // failure, ends the run as not orphaned.
                    directoryworkspacelist.ForEach(x => x.Orphaned = false);
                    db.SaveChanges();
                    // Anonymous types compare by value, so Distinct collapses WorkSpaces sharing a
                    // directory into one entry per DirectoryId and account.
                    var directories = directoryworkspacelist.Select(x => new { DirectoryId = x.DirectoryId, Account = x.Account }).Distinct().ToList();
                    var config = db.PortalConfiguration.FirstOrDefault();
                    // Without forest mode all WorkSpaces of the account are checked against the
                    // single portal-wide domain account and the per-directory loop below is never
                    // reached.
                    if (!config.Forest)
                    {
                        try
                        {
                            var aduser = config.ADUser;
                            var ADPassword = config.ADPwdDecrypted;
                            var netbios = config.NetBiosName;
                            // Once set to false, auth stops any further AD lookups for the
                            // remaining WorkSpaces of this account, avoiding repeated binds with
                            // credentials already rejected.
                            var auth = true;
                            PrincipalContext domainContext = null;
                            foreach (var directoryworkspace in directoryworkspacelist)
                            {
                                if (auth)
                                {
                                    try
                                    {
                                        // The context is created lazily on first use and reused
                                        // for every later WorkSpace, so one bind serves the whole
                                        // account.
                                        domainContext ??= new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, netbios, aduser, ADPassword);
                                        var user = UserPrincipal.FindByIdentity(domainContext, directoryworkspace.Username);
                                        if (user == null)
                                        {
                                            // The entity is fetched by key through Find, which
                                            // returns the already-tracked instance from the list
                                            // loaded above rather than a second copy.
                                            var orphan = db.DirectoryWorkspaces.Find(directoryworkspace.DirectoryWorkspaceId);
                                            orphan.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                            orphan.State = "ORPHANED";
                                            orphan.Orphaned = true;
                                            // ADEnabled is cleared because there is no AD account
                                            // left to report a state for.
                                            orphan.ADEnabled = null;
                                            db.SaveChanges();
                                        }
                                        else
                                        {
                                            var orphan = db.DirectoryWorkspaces.Find(directoryworkspace.DirectoryWorkspaceId);
                                            orphan.Orphaned = false;
                                            orphan.ADEnabled = user.Enabled;
                                            db.SaveChanges();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception whose message contains "not set" marks the
                                        // WorkSpace orphaned but, unlike the not-found path,
                                        // leaves ADEnabled unchanged; other exceptions are ignored
                                        // for this WorkSpace.
                                        if (ex.Message.Contains("not set"))
                                        {//Error connecting to AD, flag Workspace as Orphaned so that it can be verified.
                                            

                                            var orphan = db.DirectoryWorkspaces.Find(directoryworkspace.DirectoryWorkspaceId);
                                            orphan.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                            orphan.State = "ORPHANED";
                                            orphan.Orphaned = true;
                                            db.SaveChanges();
                                        }
                                        // Rejected credentials record one failed audit entry
                                        // against the NetBIOS name and then disable lookups for
                                        // the rest of this account.
                                        if (ex.Message.Contains("The user name or password is incorrect"))
                                        {
                                            auth = false;
                                            _amazonCoreService.AddAudit("Error Connecting to domain ", config.NetBiosName, "", username, "Orphan Update", false, 3);
                                        }
                                    }
                                }

                            }
                            // Disposes the shared context once all WorkSpaces are processed; it
                            // stays null when no lookup was attempted.
                            domainContext?.Dispose();
                            // Skips the per-directory loop, so by the time that loop runs
                            // config.Forest is always true.
                            continue;
                        }
                        catch (Exception ex)
                        {
                            _amazonCoreService.WriteToFile("AS7078 Error checking Orphans " + ex.Message + DateTime.Now.ToString());
                            _loggingService.CreateLog(ex.Message, "AmazonActiveDirectoryService", "GetGroupMembers", Models.LoggingSeverity.Error, ex, Models.LogSource.Services);
                            // A failure outside the per-WorkSpace handling is logged and the next
                            // account is processed.
                            continue;
                        }
                    }

                   

                    

                    // Forest mode: each directory is checked separately with its own
                    // DirectoryAccounts credentials, so one bad account or unreachable domain only
                    // affects the WorkSpaces of that directory.
                    foreach (var d in directories)
                    {                        
                        try
                        {
                            var account1 = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == d.DirectoryId);
                            var aduser = config.ADUser;
                            var ADPassword = config.ADPwdDecrypted;
                            var netbios = config.NetBiosName;

                            // Always true when reached, so the portal-wide defaults read just
                            // above are replaced by the directory account's values.
                            if (config.Forest)
                            {
                                aduser = account1.Account;
                                ADPassword = account1.PasswordDecrypted;
                                netbios = account1.NetBios;
                            }

                            // Only the username and key are kept per WorkSpace, because the rows
                            // are re-fetched by key before being changed.
                            var workspaces = directoryworkspacelist.Where(x => x.DirectoryId == d.DirectoryId).Select(x => new { username = x.Username, id = x.DirectoryWorkspaceId }).ToList();
                            // Reset for each directory, so a credential failure in one directory
                            // does not stop checks in the next.
                            var auth = true;
                            PrincipalContext directoryContext = null;
                            foreach (var workspace in workspaces)
                            {
                                if (auth)
                                {
                                    try
                                    {

                                        // Lazily created once per directory and reused for all its
                                        // WorkSpaces, then disposed after the loop.
                                        directoryContext ??= new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, netbios, aduser, ADPassword);
                                        var user = UserPrincipal.FindByIdentity(directoryContext, workspace.username);
                                        if (user == null)
                                        {
                                            var orphan = db.DirectoryWorkspaces.Find(workspace.id);
                                            orphan.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                            orphan.State = "ORPHANED";
                                            orphan.Orphaned = true;
                                            orphan.ADEnabled = null;
                                            db.SaveChanges();
                                        }
                                        else
                                        {
                                            var orphan = db.DirectoryWorkspaces.Find(workspace.id);
                                            orphan.Orphaned = false;
                                            orphan.ADEnabled = user.Enabled;
                                            db.SaveChanges();
                                        }
                                    }
                                    catch (Exception ex)
                                    {

                                        // Checked first, so a message containing "not set" marks
                                        // the WorkSpace orphaned even if it also contains one of
                                        // the later phrases.
                                        if (ex.Message.Contains("not set"))
                                        {
                                            _amazonCoreService.WriteToFile("AS8565 The user name or password is incorrect " + ex.Message + DateTime.Now.ToString());
                                            _loggingService.CreateLog("The user name or password is incorrect", "AmazonActiveDirectoryService", "UpdateOrphans", Models.LoggingSeverity.Error, ex, Models.LogSource.Services);

                                            var orphan = db.DirectoryWorkspaces.Find(workspace.id);
                                            orphan.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                            orphan.State = "ORPHANED";
                                            orphan.Orphaned = true;                                           
                                            db.SaveChanges();
                                        }else if (ex.Message.Contains("The user name or password is incorrect"))
                                        {
                                            _amazonCoreService.WriteToFile("AS8574 The user name or password is incorrect " + d.DirectoryId + DateTime.Now.ToString());
                                            auth = false;
                                            _loggingService.CreateLog("The user name or password is incorrect", "AmazonActiveDirectoryService", "UpdateOrphans", Models.LoggingSeverity.Error, ex, Models.LogSource.Services);
                                            _amazonCoreService.AddAudit("Error Connecting to domain ", d.DirectoryId, "", username, "Orphan Update", false, 3);
                                        }else if (ex.Message.Contains("The server could not be contacted"))
                                        {
                                            _amazonCoreService.WriteToFile("AS8588 The server could not be contacted " + d.DirectoryId + DateTime.Now.ToString());
                                            auth = false;
                                            _loggingService.CreateLog("AS8588 The server could not be contacted " + d.DirectoryId, "AmazonActiveDirectoryService", "UpdateOrphans", Models.LoggingSeverity.Error, ex, Models.LogSource.Services);
                                            _amazonCoreService.AddAudit("The server could not be contacted ", d.DirectoryId, "", username, "Orphan Update", false, 3);

                                        }else
                                        {
                                            _amazonCoreService.WriteToFile("AS8602 The server could not be contacted " + d.DirectoryId + DateTime.Now.ToString());

                                            _loggingService.CreateLog("AS8588 The server could not be contacted " + d.DirectoryId, "AmazonActiveDirectoryService", "UpdateOrphans", Models.LoggingSeverity.Error, ex, Models.LogSource.Services);
                                        }
                                    }
                                }

                            }

                            directoryContext?.Dispose();
                        }
                        catch (Exception ex)
                        {
                            // Catches failures outside the per-WorkSpace handling, such as a
                            // missing DirectoryAccounts row, and continues with the next
                            // directory.
                            _amazonCoreService.WriteToFile("AS7159 Error checking Orphans " + ex.Message + DateTime.Now.ToString());
                            _loggingService.CreateLog("Error checking Orphans", "AmazonActiveDirectoryService", "UpdateOrphans", Models.LoggingSeverity.Error, ex, Models.LogSource.Services);
                        }
                    }

                }
            }
            // Written after all accounts are processed regardless of how many directories failed.
            _amazonCoreService.WriteToFile("AS7163 Update orphans Completed " + DateTime.Now.ToString());
            _loggingService.CreateLog("Update orphans completed", "AmazonActiveDirectoryService", "UpdateOrphans", Models.LoggingSeverity.Info, null, Models.LogSource.Services);
            return true;
        }

        /// <summary>
        /// Builds a KMS client for the given region; for a non-master account it replaces the
        /// default-credentials client with one using credentials from assuming that account's
        /// stored role. If the account lookup or role assumption throws, the error is logged and
        /// the default-credentials client is returned, so the caller may end up querying a
        /// different account.
        /// </summary>
        public async Task<AmazonKeyManagementServiceClient> GetKMSClient(string account, string region)
        {

            // Requests are retried up to 5 times in the SDK's standard retry mode, including
            // throttling responses; the region string must be a system name such as "eu-west-1".
            var clientConfig = new AmazonKeyManagementServiceConfig
            {
                MaxErrorRetry = 5,
                RetryMode = Amazon.Runtime.RequestRetryMode.Standard,
                RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(region),
                ThrottleRetries = true
            };
            // Created before the database lookup so a usable client exists even if everything that
            // follows fails.
            var client = new AmazonKeyManagementServiceClient(clientConfig);
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    var awsaccount = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == account);
                    // Master accounts keep the client built from the default credential chain.
                    if (!awsaccount.MasterAccount)
                    {
                        var result = await _amazonCoreService.AssumeRole(awsaccount.AccountId, awsaccount.RoleToAssum);
                        // The initial client is disposed before being replaced so its resources
                        // are released; the caller owns and must dispose whichever client is
                        // returned.
                        client.Dispose();
                        client = new AmazonKeyManagementServiceClient(result, clientConfig);
                    }
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AS1192 Getting KMS Client for account " + account + " " + ex.Message + " " + DateTime.Now.ToString());
                _loggingService.CreateLog(ex.Message, "AmazonActiveDirectoryService", "GetKMSClient", Models.LoggingSeverity.Error, ex, Models.LogSource.Services);
            }


            return client;
        }
        /// <summary>
        /// Collects every KMS alias in the account and region by following pagination markers, and
        /// returns them sorted by alias name. On any error the aliases gathered so far are
        /// returned, possibly none, after a file log entry.
        /// </summary>
        public async Task<List<AliasListEntry>> GetKMSKeys(string account, string region)
        {
            var aliases = new List<AliasListEntry>();
            // The using declaration disposes the client, whether default or role-based, when the
            // method returns.
            using var client = await GetKMSClient(account, region);
            try
            {
                var kmskeys = await client.ListAliasesAsync(new ListAliasesRequest());
                aliases = kmskeys.Aliases.ToList();
                // Each truncated response carries a NextMarker, which is fed back into the next
                // request until the service reports no more pages.
                while (kmskeys.Truncated == true)
                {
                    kmskeys = await client.ListAliasesAsync(new ListAliasesRequest { Marker = kmskeys.NextMarker });
                    aliases.AddRange(kmskeys.Aliases.ToList());

                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AS1162 Getting KMS Keys for account " + account + " " + ex.Message + " " + DateTime.Now.ToString());
            }
            // Sorting happens after all pages are joined, so the order does not depend on how the
            // service split the pages.
            return aliases.OrderBy(x => x.AliasName).ToList();


        }
    }
}
