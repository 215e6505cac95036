/*
 * Logs one activity text for a user at a given time, together with the compute type.
 */
using System;

namespace Models;

public class WorkspaceActivity
{
    public int Id { get; set; }
    public string Activity { get; set; }
    public DateTime ActivityTime { get; set; }
    public string ComputeTypeName { get; set; }
    public string Username { get; set; }
}
