/*
 * Tracks reboot handling for one workspace row: its current state, the rebooted, recovery and
 * alert flags, and created and updated times.
 */
using System;

namespace Models;

public class RebootLog
{
    public int Id { get; set; }
    public bool AlertLogged { get; set; }
    public DateTime Created { get; set; }
    public string CurrentState { get; set; }
    public bool Rebooted { get; set; }
    public bool RecoveryReboot { get; set; }
    public DateTime Updated { get; set; }
    public int WorkSpaceDirectoryId { get; set; }
}
