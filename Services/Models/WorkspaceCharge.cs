/*
 * Holds per-user bundle charges by region: initial, monthly and hourly amounts as decimals, plus a
 * usage threshold. Key makes ChargeeId the primary key.
 */
using System.ComponentModel.DataAnnotations;

namespace Models;

public class WorkspaceCharge
{
    [Key]
    public int ChargeeId { get; set; }
    public string Bundle { get; set; }
    public decimal Hourly { get; set; }
    public decimal Initial { get; set; }
    public decimal Monthly { get; set; }
    public string Region { get; set; }
    public string Root { get; set; }
    public int UsageThreshold { get; set; }
    public string User { get; set; }
}
