/*
 * Map point with a title, latitude and longitude held as strings.
 */
namespace Models.Dto;

public class City
{
    public string Latitude { get; set; }
    public string Longitude { get; set; }
    public string Title { get; set; }
}
