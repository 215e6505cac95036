/*
 * Stored per-date usage counts for one named fleet: desired, running, in use and available, with
 * its image, account and region.
 */
using System;

namespace Models;

public class FleetUsage
{
    public int Id { get; set; }
    public string AccountId { get; set; }
    public int Available { get; set; }
    public DateTime Date { get; set; }
    public int Desired { get; set; }
    public string FleetName { get; set; }
    public string Image { get; set; }
    public int InUse { get; set; }
    public string Region { get; set; }
    public int Running { get; set; }
}
