/*
 * Flags one user's workspace with its compute type, the AM and AP values and an optional count of
 * performance events.
 */
namespace Models;

public class UnderperformingDetail
{
    public int Id { get; set; }
    public double AM { get; set; }
    public double AP { get; set; }
    public string ComputeType { get; set; }
    public int? PerformanceEvents { get; set; }
    public string UserName { get; set; }
    public string WorkSpaceId { get; set; }
}
