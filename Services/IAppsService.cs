/*
 * Declares one synchronous call that returns the list of available apps.
 */
using Models;

namespace Services
{
    public interface IAppsService

    {
        List<AvailableApp> GetApps();
    }
}
