/*
 * Stored record of a workspace bundle: its owning account and region, compute type, image, and
 * root and user storage as strings.
 */
using System;

namespace Models;

public class Bundle
{
    /// <summary>
    /// BundleId holds the provider's bundle identifier and is kept separate from the integer Id
    /// column.
    /// </summary>
    public string BundleId { get; set; }
    public int Id { get; set; }
    public string AccountId { get; set; }
    public string ComputeType { get; set; }
    public string Description { get; set; }
    public string ImageId { get; set; }
    public DateTime LastUpdated { get; set; }
    public string Name { get; set; }
    public string Owner { get; set; }
    public string Region { get; set; }
    public string RootStorage { get; set; }
    public DateTime UpdateTime { get; set; }
    public string UserStorage { get; set; }
}
