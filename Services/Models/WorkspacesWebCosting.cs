/*
 * Holds, for each user and month, total hours and hours over a threshold, optionally tied to a
 * portal Id.
 */
namespace Models;

public class WorkspacesWebCosting
{
    public decimal HoursOverThreshold { get; set; }
    public int Month { get; set; }
    public int? PortalId { get; set; }
    public decimal TotalHours { get; set; }
    public string UserName { get; set; }
    public int Year { get; set; }
}
