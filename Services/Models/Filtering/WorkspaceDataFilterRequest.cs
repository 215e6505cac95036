/*
 * Filter criteria shared by the paging requests: a date range, a text search, sort field and
 * direction, and matches on region, state, running mode, compute type, user name and an integer
 * workspace type.
 */
using System;

namespace Models.Filtering;

public class WorkspaceDataFilterRequest
{
    public string ComputeType { get; set; }
    public DateTime FromDate { get; set; }
    public string Region { get; set; }
    public string RunningMode { get; set; }
    public string Search { get; set; }
    public string Sort { get; set; }
    public string SortDir { get; set; }
    public string State { get; set; }
    public DateTime ToDate { get; set; }
    public string Username { get; set; }
    public int WorkSpaceType { get; set; }
}
