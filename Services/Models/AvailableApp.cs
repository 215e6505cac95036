/*
 * Describes an app offered to a group, with its icon as a Base64 string, a launch path, and flags
 * for dynamic and workspace apps.
 */
namespace Models;

public class AvailableApp
{
    public int Id { get; set; }
    public string AppIconB64 { get; set; }
    public string AppName { get; set; }
    public bool DynamicApp { get; set; }
    public string GroupName { get; set; }
    public string LaunchPath { get; set; }
    public bool WorkSpaceApp { get; set; }
}
