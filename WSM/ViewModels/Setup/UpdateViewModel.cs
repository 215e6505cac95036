/*
 * Carries the portal configuration, the latest version information and the current portal version
 * string.
 */
using Models;
using Models.Dto;

namespace WSM.ViewModels.Setup;

public class UpdateViewModel
{
    public PortalConfiguration Configuration { get; set; }
    public SystemInformation LatestVersion { get; set; }
    public string PortalVersion { get; set; }
}
