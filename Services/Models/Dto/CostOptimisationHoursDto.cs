/*
 * Display row for one workspace's cost optimisation: billable hours against a usage threshold, the
 * initial and new mode, and cost and projection already formatted as strings; UsuageThreshold is
 * spelled as it stands.
 */
namespace Models.Dto;

public class CostOptimisationHoursDto
{
    public int BillableHours { get; set; }
    public string ChangeReported { get; set; }
    public string Cost { get; set; }
    public string Directory { get; set; }
    public string InitialMode { get; set; }
    public string NewMode { get; set; }
    public string Projection { get; set; }
    public int UsuageThreshold { get; set; }
    public string WorkspaceId { get; set; }
    public string ComputerName { get; set; }
    public string Username { get; set; }
}
