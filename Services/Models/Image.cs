/*
 * Carries one machine image's account, region, operating system, tenancy and state, its error code
 * and message, and whether an update is available along with the update text.
 */
namespace Models;

public class Image
{
    public string ImageId { get; set; }
    public string Account { get; set; }
    public string Description { get; set; }
    public string ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
    public string Name { get; set; }
    public string OperatingSystem { get; set; }
    public string Region { get; set; }
    public string RequiredTenancy { get; set; }
    public string State { get; set; }
    public bool UpdateAvailable { get; set; }
    public string Updates { get; set; }
}
