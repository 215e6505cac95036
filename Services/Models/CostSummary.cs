/*
 * Stored monthly cost roll-up keyed by the Year and Month integers, with actual cost, optional
 * optimised cost and savings, and workspace counts per category such as hourly, monthly, unused
 * and orphaned.
 */
namespace Models;

public class CostSummary
{
    public int Id { get; set; }
    public decimal ActualCost { get; set; }
    public int AutoChanged { get; set; }
    public int AutoStopHours { get; set; }
    public int ChangePending { get; set; }
    public int Disabled { get; set; }
    public int Hourly { get; set; }
    public int Month { get; set; }
    public int Monthly { get; set; }
    public int NotOptimised { get; set; }
    /// <summary>
    /// Nullable, so a month can record its actual cost without an optimised figure.
    /// </summary>
    public decimal? OptimisedCost { get; set; }
    public int Orphaned { get; set; }
    public decimal? Savings { get; set; }
    public int TotalHours { get; set; }
    public int Unused { get; set; }
    public int WorkSpaces { get; set; }
    public int Year { get; set; }
}
