/*
 * Holds totals across workspaces. Connected, Healthy, Stopped and Unhealthy are doubles, while
 * every other tally is an int, so only those four can carry fractional values.
 */
namespace Models;

public class WorkspaceStats
{
    public int AdDisabled { get; set; }
    public int AlwaysOn { get; set; }
    public int AutoStop { get; set; }
    public double Connected { get; set; }
    public int Directories { get; set; }
    public int Disconnects { get; set; }
    public double Healthy { get; set; }
    public int Orphaned { get; set; }
    public int Regions { get; set; }
    public int StandBy { get; set; }
    public double Stopped { get; set; }
    public int Total { get; set; }
    public double Unhealthy { get; set; }
    public int Unused { get; set; }
}
