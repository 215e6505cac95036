/*
 * Stored per-day usage row for one workspace: billable hours and session count on a Date, with the
 * account, region, directory, bundle and mode.
 */
using System;

namespace Models;

public class DorlafenHours
{
    public int Id { get; set; }
    public string AccountId { get; set; }
    public int BillableHours { get; set; }
    public string Bundle { get; set; }
    public DateTime Date { get; set; }
    public string Directory { get; set; }
    public string Mode { get; set; }
    public string Region { get; set; }
    public int Sessions { get; set; }
    public int WorkSpaceDirectoryId { get; set; }
    public string WorkspaceID { get; set; }
}
