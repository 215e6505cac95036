/*
 * Bundles the configuration, user, logging and workspaces services with the memory cache into one
 * injectable object, so consumers take a single dependency instead of five.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Models.Context;

namespace Services
{
    public class ServiceBundle : IServiceBundle
    {
        public ServiceBundle(IConfigurationService configurationService,
                             IUserService userService,
                             ILoggingService loggingService,
                             IWorkspacesService workspacesService,
                             IMemoryCache cache) 
        {
            this.ConfigurationService = configurationService;
            this.UserService = userService;
            this.LoggingService = loggingService;
            this.WorkspacesService = workspacesService;
            this.Cache = cache;
        }
        /// <summary>
        /// Each property is assigned once in the constructor, and the private setters keep
        /// consumers from swapping a service after construction.
        /// </summary>
        public IConfigurationService ConfigurationService { get; private set; }
        public IUserService UserService { get; private set; }
        public ILoggingService LoggingService { get; private set; }
        public IWorkspacesService WorkspacesService { get; private set; }
        public IMemoryCache Cache { get; private set; }
        
    }



}
