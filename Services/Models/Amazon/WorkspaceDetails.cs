/*
 * Carries one workspace's settings and state as plain settable properties, such as its running
 * mode, compute type, directory, region and any error message, with no logic of its own.
 */
using System;

namespace Models.Amazon;

public class WorkspaceDetails
{
    public double AM { get; set; }
    public double AP { get; set; }
    public string AcccountId { get; set; }
    public bool AutoChangePending { get; set; }
    public string BundleId { get; set; }
    public string ChangeTypeTo { get; set; }
    public string ComputeTypeName { get; set; }
    public string ComputerName { get; set; }
    public string DirectoryId { get; set; }
    public string ErrorMessage { get; set; }
    public string IpAddress { get; set; }
    /// <summary>
    /// Nullable, so a workspace with no recorded connection carries no date.
    /// </summary>
    public DateTime? LastConnect { get; set; }
    public string Protocol { get; set; }
    public string Region { get; set; }
    public string RunningMode { get; set; }
    public bool SecondaryWorkSpace { get; set; }
    public string State { get; set; }
    public string WorkSpId { get; set; }
}
