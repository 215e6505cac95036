/*
 * Paging request for cost optimiser rows: a filter, a page number and a count of records to
 * display.
 */
namespace Models.Filtering;

public class CostOptimiserDataRequest
{
    public WorkspaceDataFilterRequest Filter { get; set; }
    public int PageNumber { get; set; }
    public int RecordsDisplayed { get; set; }
}
