/*
 * Logs the creation or deletion of one workspace for a user, with its log date and separate Month
 * and Year numbers.
 */
using System;

namespace Models;

public class WorkspaceProvisionLog
{
    public int Id { get; set; }
    public bool Creation { get; set; }
    public bool Deletion { get; set; }
    public DateTime LogDate { get; set; }
    public int Month { get; set; }
    public string Username { get; set; }
    public string WorkspaceId { get; set; }
    public int Year { get; set; }
}
