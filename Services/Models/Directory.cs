/*
 * Stored directory record: its id, alias, name, OU, type and region, the owning account, two
 * subnets with their free IP counts, an optional standby directory and a workspace count.
 */
using System;

namespace Models;

public class Directory
{
    public int Id { get; set; }
    public string DirectoryId { get; set; }
    public string AccountId { get; set; }
    public string ConnectionAlias { get; set; }
    public string DirectoryAlias { get; set; }
    public string DirectoryCode { get; set; }
    public string DirectoryName { get; set; }
    public string DirectoryOU { get; set; }
    public string DirectoryRegion { get; set; }
    public string DirectoryType { get; set; }
    public bool Remove { get; set; }
    public bool ReplicateToStandBy { get; set; }
    public string StandByDirectoryId { get; set; }
    public string Subnet1 { get; set; }
    /// <summary>
    /// Nullable, so a missing free IP count is stored as null rather than as zero.
    /// </summary>
    public int? Subnet1FreeIp { get; set; }
    public string Subnet2 { get; set; }
    public int? Subnet2FreeIp { get; set; }
    public DateTime UpdateTime { get; set; }
    public int WorkSpaces { get; set; }
}
