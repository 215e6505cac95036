/*
 * Stored usage and cost record for one workspace as fetched on DateFetched: billable hours against
 * a usage threshold, the initial and new running mode, hourly, monthly, initial and total costs,
 * and the change reported.
 */
using System;

namespace Models;

public class Hours
{
    public int Id { get; set; }
    public string AccountId { get; set; }
    public int BillableHours { get; set; }
    public string BundleType { get; set; }
    public string ChangeReported { get; set; }
    public DateTime DateFetched { get; set; }
    public string Directory { get; set; }
    public bool DorlafenCostOptimiser { get; set; }
    /// <summary>
    /// The decimal cost fields take precision 18 and scale 4 from the context's convention.
    /// </summary>
    public decimal HourlyCost { get; set; }
    public decimal InitialCost { get; set; }
    public string InitialMode { get; set; }
    public decimal MonthlyCost { get; set; }
    public string NewMode { get; set; }
    public string Region { get; set; }
    public decimal TotalCost { get; set; }
    public int UsageThreshold { get; set; }
    /// <summary>
    /// Nullable, unlike DorlafenHours.WorkSpaceDirectoryId, so an hours row can exist without a
    /// linked workspace.
    /// </summary>
    public int? WorkSpaceDirectoryId { get; set; }
    public string WorkspaceID { get; set; }
}
