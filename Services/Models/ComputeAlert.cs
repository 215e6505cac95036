/*
 * Stored alert for one workspace at a point in time, with an event count and the user name.
 */
using System;

namespace Models;

public class ComputeAlert
{
    public int Id { get; set; }
    public DateTime AlertTime { get; set; }
    public int EventCount { get; set; }
    public string Username { get; set; }
    public string WorkSpace { get; set; }
    public int WorkSpaceId { get; set; }
}
