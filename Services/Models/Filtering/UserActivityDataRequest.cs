/*
 * Paging request for user activity: a filter, a page number and a count of records to display.
 */
namespace Models.Filtering;

public class UserActivityDataRequest
{
    public WorkspaceDataFilterRequest Filter { get; set; }
    public int PageNumber { get; set; }
    public int RecordsDisplayed { get; set; }
}
