/*
 * One utilisation value with its date, timestamp, type and extremum label;
 * ViewWorkspaceDetailsViewModel keeps a list of these as AggStats.
 */
namespace WSM.ViewModels.Workspaces;

public class AggregatedUtilisationData
{
    public DateTime Date { get; set; }
    public string Extremum { get; set; }
    public DateTime Timestamp { get; set; }
    public string Type { get; set; }
    public int Utilization { get; set; }
}
