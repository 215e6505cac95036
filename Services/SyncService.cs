/*
 * Synchronises users from each Active Directory-integrated directory by building a separate sync
 * service from that directory's stored domain, OU, sync cookie and credentials.
 */
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Services.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using System.Net;

namespace Services
{
    public class SyncService : ISyncService
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ILoggingService _loggingService;
        public SyncService(IDbContextFactory<WsmContext> contextFactory, ILoggingService loggingService)
        {
            _contextFactory=contextFactory;
            _loggingService = loggingService;
        }
        public void SyncDirectoryUsers()        
        {
            using(var db = _contextFactory.CreateDbContext()) 
            {
                // Only directories flagged ADIntegrated are synchronised, and the list is read in
                // full before any directory is contacted.
                var directories = db.DirectoryAccounts.Where(x=>x.ADIntegrated).ToList();
                foreach(var directory in directories) 
                {
                    // Failures are caught per directory so one unreachable domain does not stop
                    // the others, and each failure is logged.
                    try
                    {
                        // Credentials come from the directory's stored account and its decrypted
                        // password.
                        var credentials = new NetworkCredential(directory.Account, directory.PasswordDecrypted);
                        // A new sync service is built for each directory from its own Domain,
                        // DefaultOu and SyncCookie, so no sync state is carried between
                        // directories.
                        var syncService = new ActiveDirectorySyncService(directory.Domain, directory.DefaultOu, directory.SyncCookie, credentials);
                        syncService.SyncDirectory();
                    }
                    catch (Exception ex) 
                    {
                        _loggingService.CreateLog("Directory sync failed for domain " + directory.Domain + ": " + ex.Message, nameof(SyncService), nameof(SyncDirectoryUsers), Models.LoggingSeverity.Error, ex);
                    }

                    }




            }
        }
    }
}
