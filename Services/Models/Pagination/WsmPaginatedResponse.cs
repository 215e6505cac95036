/*
 * Holds one page of T results with its page number, the displayed count and the overall total.
 */
using System.Collections.Generic;

namespace Models.Pagination;

public class WsmPaginatedResponse<T>
{
    public int PageNumber { get; set; }
    public int RecordsDisplayed { get; set; }
    public int TotalRecords { get; set; }
    public List<T> Result { get; set; }
}
