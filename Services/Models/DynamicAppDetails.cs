/*
 * App name, Base64 icon and launch path, keyed by an integer Id.
 */
namespace Models;

public class DynamicAppDetails
{
    public int Id { get; set; }
    public string AppIconB64 { get; set; }
    public string AppName { get; set; }
    public string LaunchPath { get; set; }
}
