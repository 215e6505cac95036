/*
 * Holds a resource snapshot for one user's workspace: compute type, OS version, uptime text,
 * processor and memory use, and totals and free space for the root and user volumes.
 */
using System;

namespace Models;

public class Stat
{
    public int id { get; set; }
    public string ComputeTypeName { get; set; }
    public int MemoryInUse { get; set; }
    public string OsVersion { get; set; }
    public int ProcessorInUse { get; set; }
    public int RootAvailable { get; set; }
    public int RootTotal { get; set; }
    public DateTime Updatetime { get; set; }
    public string Uptime { get; set; }
    public int UserAvailable { get; set; }
    public int UserTotal { get; set; }
    public string Username { get; set; }
}
