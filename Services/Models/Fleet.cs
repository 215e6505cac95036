/*
 * Stored snapshot of one fleet: name, type, instance type, image, status, region and account, with
 * desired, running, in-use and available counts and a Remove flag; AccountID is spelled with a
 * capital D here.
 */
using System;

namespace Models;

public class Fleet
{
    public int Id { get; set; }
    public string AccountID { get; set; }
    public string Arn { get; set; }
    public int Available { get; set; }
    public DateTime CreatedTime { get; set; }
    public string Description { get; set; }
    public int Desired { get; set; }
    public string DisplayName { get; set; }
    public string FleetType { get; set; }
    public string ImageName { get; set; }
    public int InUse { get; set; }
    public string InstanceType { get; set; }
    public string Name { get; set; }
    public string Region { get; set; }
    public bool Remove { get; set; }
    public int Running { get; set; }
    public string Status { get; set; }
    public DateTime UpdateTime { get; set; }
}
