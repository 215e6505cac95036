/*
 * Holds one region with its display and system names, a paired DrRegionName and an AppStream
 * availability flag.
 */
namespace Models;

public class Region
{
    public int Id { get; set; }
    public bool AppStreamAvailable { get; set; }
    public string DrRegionName { get; set; }
    public string RegionName { get; set; }
    public string SystemName { get; set; }
}
