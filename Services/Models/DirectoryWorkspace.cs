/*
 * Stored record of one workspace: its user and directory, bundle and compute type, running mode,
 * connection and state details, volume sizes, reboot settings, cost-optimiser change fields and a
 * list of tags. Its key is DirectoryWorkspaceId.
 */
using System;
using System.Collections.Generic;

namespace Models;

public class DirectoryWorkspace
{
    public int DirectoryWorkspaceId { get; set; }
    /// <summary>
    /// A nullable bool, so null is a third value apart from true and false.
    /// </summary>
    public bool? ADEnabled { get; set; }
    public double AM { get; set; }
    public double AP { get; set; }
    public string Account { get; set; }
    public int? AlertCount { get; set; }
    public string AlternateEmail { get; set; }
    public int? ApProfileId { get; set; }
    public DateTime? AutoChangeAlertTime { get; set; }
    public bool AutoChangePending { get; set; }
    public int AutoStopMinutes { get; set; }
    public string BundleId { get; set; }
    public string ChangeTypeTo { get; set; }
    public string ComputeTypeName { get; set; }
    public string ComputerName { get; set; }
    public string ConnectionState { get; set; }
    public DateTime? CreateDate { get; set; }
    public string DirectoryId { get; set; }
    public string Email { get; set; }
    public string ErrorMessage { get; set; }
    public string GivenName { get; set; }
    public string IpAddress { get; set; }
    public DateTime? LastConnect { get; set; }
    public DateTime? LastReboot { get; set; }
    public string LoginIpAddress { get; set; }
    public string OriginalType { get; set; }
    public bool Orphaned { get; set; }
    public string OsVersion { get; set; }
    public string Protocol { get; set; }
    /// <summary>
    /// RebootTime is a non-null TimeSpan while Reboothour is a nullable int; they are separate
    /// columns, and nothing here keeps them in step.
    /// </summary>
    public TimeSpan RebootTime { get; set; }
    public int? Reboothour { get; set; }
    public string RegCode { get; set; }
    public string Region { get; set; }
    public int? RootVolume { get; set; }
    public string RunningMode { get; set; }
    public string SecondaryWorkSpId { get; set; }
    public bool SecondaryWorkSpace { get; set; }
    public string State { get; set; }
    public string Surname { get; set; }
    public DateTime Updatetime { get; set; }
    public string Uptime { get; set; }
    public int? UserVolume { get; set; }
    public string Username { get; set; }
    public string WorkSpId { get; set; }
    /// <summary>
    /// Navigation collection to PortalTag; it is not virtual and has no initializer, so a query
    /// that does not include it leaves it null.
    /// </summary>
    public List<PortalTag> WorkspaceTags { get; set; }
}
