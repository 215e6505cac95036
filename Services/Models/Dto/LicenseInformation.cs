/*
 * License status with purchased and in-use counts and connected and valid flags.
 */
namespace Models.Dto;

public class LicenseInformation
{
    public string Id { get; set; }
    public bool Connected { get; set; }
    public int InUse { get; set; }
    public int Purchased { get; set; }
    public bool Valid { get; set; }
}
