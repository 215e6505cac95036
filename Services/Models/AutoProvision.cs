/*
 * Stores a profile of settings for provisioning workspaces: target account, region, directory,
 * bundle and mode, root and user volume encryption flags, and day counts for automatic deletion.
 */
using System;

namespace Models;

public class AutoProvision
{
    public int Id { get; set; }
    public string AccountId { get; set; }
    /// <summary>
    /// Nullable, so a profile can leave auto-deletion unset instead of storing zero.
    /// </summary>
    public int? AutoDeleteDays { get; set; }
    public int? AutoDeleteSafetyDays { get; set; }
    public string BundleId { get; set; }
    public string DirectoryId { get; set; }
    public bool EncryptRoot { get; set; }
    public bool EncryptUser { get; set; }
    public string GroupName { get; set; }
    public string Mode { get; set; }
    public string Region { get; set; }
    public DateTime UpdateTime { get; set; }
}
