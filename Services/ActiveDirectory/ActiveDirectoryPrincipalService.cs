/*
 * Looks up Active Directory users through System.DirectoryServices.AccountManagement using two
 * sources of credentials. GetSamAccountNameByEmail binds to the running process's domain with the
 * user and password passed to the constructor, then scans users for a matching email.
 * GetGroupMembers instead reads a per-directory service account from the database and returns the
 * group's members as NETBIOS\sAMAccountName strings. Only GetGroupMembers catches errors; it logs
 * them and returns whatever it collected.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.AmazonWsm;
using System.DirectoryServices.AccountManagement;


namespace Services.ActiveDirectory
{
    /// <summary>
    /// WIP - Active Directory Service
    /// </summary>
    class ActiveDirectoryPrincipalService : IActiveDirectoryService
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ILoggingService _loggingService;
        private readonly IAmazonCoreService _amazonCoreService;

        /// <summary>
        /// Used only by GetSamAccountNameByEmail; GetGroupMembers takes its credentials from the
        /// DirectoryAccounts row for the requested directory instead.
        /// </summary>
        private readonly string _adUser;
        private readonly string _adPassword;
        public ActiveDirectoryPrincipalService(IDbContextFactory<WsmContext> contextFactory,ILoggingService loggingService, IAmazonCoreService amazonCoreService
            ,string adUser, string adPassword)
        {
            _adUser = adUser;
            _adPassword = adPassword;
            _contextFactory = contextFactory;
            _loggingService = loggingService;
            _amazonCoreService = amazonCoreService;
        }

        /// <summary>
        /// Enumerates every user in the domain and returns the first whose email contains the
        /// argument, or null when none match; bind or search failures propagate to the caller.
        /// </summary>
        public string GetSamAccountNameByEmail(string email)
        {



            // Environment.UserDomainName is the domain of the account the process runs under, so
            // the searched domain depends on the host identity, not on configuration.
            using (var context = new PrincipalContext(ContextType.Domain
	            , Environment.UserDomainName 
	            , _adUser 
	            , _adPassword))
            {
                using (var searcher = new PrincipalSearcher(new UserPrincipal(context)))
                {
                    foreach (var result in searcher.FindAll())
                    {
                        if (result is UserPrincipal user)
                        {
                            if(!string.IsNullOrEmpty(user.EmailAddress) && user.EmailAddress.Contains(email))
                            {
                                return user.SamAccountName;
                            }

                        }
                    }
                }
            }
            return null;

        }

        public List<string> GetGroupMembers(string directory, string grp)
        {
            List<string> users = new List<string>();
            using (var context = _contextFactory.CreateDbContext())
            {
                try
                {
                    // FirstOrDefault means that if several rows share a DirectoryId, only the
                    // first returned is used.
                    var directoryAccount = context.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directory);

                    if (directoryAccount == null)
                    {
                        // No service account is audited rather than thrown, and the caller
                        // receives an empty list.
                        _loggingService.CreateAudit("Service", "Directory AD Service account missing", null, "Service", nameof(ActiveDirectoryPrincipalService), nameof(GetGroupMembers));
                    }
                    else
                    {

                        using var principalContext = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);
                        using GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(principalContext, grp);
                        // An unknown group name yields null here and therefore an empty result.
                        if (groupPrincipal != null)
                        {
                            foreach (var principal in groupPrincipal.GetMembers())
                            {
                                // A member "jdoe" in a directory with NetBios "CORP" is added as
                                // "CORP\jdoe".
                                users.Add(directoryAccount.NetBios + "\\" + principal.SamAccountName);

                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Members added before the failure stay in the list, so an error can return a
                    // partial result.
                    _amazonCoreService.WriteToFile("Get Group Members error for " + grp + " " + ex.Message);
                    _loggingService.CreateLog(ex.Message, nameof(ActiveDirectoryPrincipalService), nameof(GetGroupMembers),  LoggingSeverity.Error, ex);
                }
             }

            return users;

        }
    }
}
