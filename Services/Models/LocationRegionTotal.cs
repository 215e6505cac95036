/*
 * Holds a count for one country and region pair.
 */
namespace Models;

public class LocationRegionTotal
{
    public int Count { get; set; }
    public string Country { get; set; }
    public string Region { get; set; }
}
