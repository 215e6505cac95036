/*
 * Holds counts of items created and deleted on one date, for reports.
 */
namespace WSM.ViewModels.Reports;

public class DayChange
{
    public int Created { get; set; }
    public DateTime Date { get; set; }
    public int Deleted { get; set; }
}
