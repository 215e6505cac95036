/*
 * City name with latitude and longitude as strings; the lower-case names stand as they are.
 */
namespace Models.Dto;

public class ipapi
{
    public string city { get; set; }
    public string lat { get; set; }
    public string lon { get; set; }
}
