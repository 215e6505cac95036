/*
 * Holds a stable version string and a beta version string.
 */
namespace Models.Dto;

public class SystemInformation
{
    public string BetaVersion { get; set; }
    public string StableVersion { get; set; }
}
