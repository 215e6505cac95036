/*
 * Holds one on or off flag per user for each tile, from AlwaysOn to Unused. The controller's
 * UserTileConfiguration action passes a posted copy to the user service and then returns to the
 * admin index.
 */
namespace Models;

public class UserTileConfiguration
{
    public int Id { get; set; }
    public bool AlwaysOn { get; set; }
    public bool AutoStop { get; set; }
    public bool AvailableIPs { get; set; }
    public bool Connected { get; set; }
    public bool DisabledUser { get; set; }
    public bool Disconnects { get; set; }
    public bool Healthy { get; set; }
    public bool Licenses { get; set; }
    public bool Orphaned { get; set; }
    public bool OutStandingTasks { get; set; }
    public bool RateExceptions { get; set; }
    public bool Recommendations { get; set; }
    public bool StandbyWorkSpaces { get; set; }
    public bool Stopped { get; set; }
    public bool UnHealthy { get; set; }
    public bool Unused { get; set; }
    public string UserId { get; set; }
}
