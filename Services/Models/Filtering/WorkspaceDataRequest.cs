/*
 * Workspace paging request that carries a Username of its own next to the one inside Filter.
 */
namespace Models.Filtering;

public class WorkspaceDataRequest
{
    public WorkspaceDataFilterRequest Filter { get; set; }
    public int PageNumber { get; set; }
    public int RecordsDisplayed { get; set; }
    public string Username { get; set; }
}
