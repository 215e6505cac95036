/*
 * Groups the configuration, user, logging and workspace services with a shared memory cache behind
 * one interface.
 */
using Microsoft.Extensions.Caching.Memory;

namespace Services
{
    public interface IServiceBundle
    {
        IConfigurationService ConfigurationService { get; }
        IUserService UserService { get; }
        ILoggingService LoggingService { get; }
        IWorkspacesService WorkspacesService { get; }
        IMemoryCache Cache { get; }
    }
}
