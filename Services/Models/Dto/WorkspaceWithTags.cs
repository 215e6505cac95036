/*
 * Workspace row whose tags are flattened into the TagValues dictionary of string keys and values,
 * next to name, email, state, mode, region and connection details.
 */
using System;
using System.Collections.Generic;

namespace Models.Dto;

public class WorkspaceWithTags
{
    public string Compute { get; set; }
    public string ComputerName { get; set; }
    public string DirectoryId { get; set; }
    public int DirectoryWorkspaceId { get; set; }
    public string Email { get; set; }
    public string IPAddress { get; set; }
    public DateTime? LastConnect { get; set; }
    public string Mode { get; set; }
    public string Name { get; set; }
    public string Region { get; set; }
    public string State { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so callers can add entries without a null check; Add throws
    /// on a duplicate key, while the indexer overwrites it.
    /// </summary>
    public Dictionary<string, string> TagValues { get; set; } = new();
    public string UserName { get; set; }
    public string WorkSpace { get; set; }
}
