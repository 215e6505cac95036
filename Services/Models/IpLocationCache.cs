/*
 * Holds a country, a region and optional coordinates for one IP address, under an integer Id.
 */
namespace Models;

public class IpLocationCache
{
    public int Id { get; set; }
    public string Country { get; set; }
    public string IpAddress { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Region { get; set; }
}
