/*
 * Carries the same fields as Bundle plus NumberInUse, an integer the stored Bundle entity lacks,
 * so whoever builds the DTO has to fill it.
 */
using System;

namespace Models.Dto;

public class BundleDto
{
    public int Id { get; set; }
    public string AccountId { get; set; }
    public string BundleId { get; set; }
    public string ComputeType { get; set; }
    public string Description { get; set; }
    public string ImageId { get; set; }
    public DateTime LastUpdated { get; set; }
    public string Name { get; set; }
    public int NumberInUse { get; set; }
    public string Owner { get; set; }
    public string Region { get; set; }
    public string RootStorage { get; set; }
    public DateTime UpdateTime { get; set; }
    public string UserStorage { get; set; }
}
