/*
 * Row for a list of unused workspaces: identity, directory, bundle, state and running mode, a
 * nullable last connection time, and two extra flags, NewWs and UserStatus, that
 * DirectoryWorkspace does not have.
 */
using System;

namespace Models.Dto;

public class UnusedWorkspace
{
    public string BundleId { get; set; }
    public string ComputerName { get; set; }
    public string ConnectionState { get; set; }
    public string DirectoryId { get; set; }
    public int DirectoryWorkspaceId { get; set; }
    public string IpAddress { get; set; }
    public DateTime? LastConnect { get; set; }
    public bool NewWs { get; set; }
    public string OsVersion { get; set; }
    public string RunningMode { get; set; }
    public string State { get; set; }
    public bool UserStatus { get; set; }
    public string Username { get; set; }
    public string WorkSpId { get; set; }
}
