/*
 * Creates a fresh ActiveDirectoryPrincipalService on every call, taking its domain credentials
 * from the first PortalConfiguration row. The factory passes its own database factory, logger and
 * core service through, and the returned service opens its own database contexts later.
 */
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Services.AmazonWsm;
using System.DirectoryServices.AccountManagement;

namespace Services.ActiveDirectory
{
    public class ActiveDirectoryResolverFactory : IActiveDirectoryResolverFactory
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ILoggingService _loggingService;
        private readonly IAmazonCoreService _amazonCoreService;
        public ActiveDirectoryResolverFactory(IDbContextFactory<WsmContext> contextFactory,ILoggingService loggingService, IAmazonCoreService amazonCoreService)
        {
            _contextFactory = contextFactory;
            _loggingService = loggingService;
            _amazonCoreService = amazonCoreService;
        }
        public IActiveDirectoryService GetActiveDirectoryService()
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // With an empty PortalConfiguration table this is null and the property reads
                // below throw a NullReferenceException. The context is disposed on return; the
                // returned service keeps only the factory.
                var portalConfig = context.PortalConfiguration.FirstOrDefault();
                return new ActiveDirectoryPrincipalService(_contextFactory, _loggingService,
                    _amazonCoreService, portalConfig.ADUser, portalConfig.ADPwdDecrypted);
            }
        }

    }
}
