/*
 * Maps a quota name to compute type names and to a predicate that picks which DirectoryWorkspace
 * rows count toward the quota.
 */
using System;

namespace Models;

public class QuotaConfiguration
{
    public string ComputeTypeName { get; set; }
    public string ComputeTypeNameWs { get; set; }
    public string ComputeTypeNameWsFree { get; set; }
    public string QuotaName { get; set; }
    public Func<DirectoryWorkspace, bool> WorkspaceCondition { get; set; }
}
