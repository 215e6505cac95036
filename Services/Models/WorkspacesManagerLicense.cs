/*
 * Holds licence status with purchased and in-use counts and validity and connection flags.
 */
namespace Models;

public class WorkspacesManagerLicense
{
    public string Id { get; set; }
    public bool Connected { get; set; }
    public bool IsValid { get; set; }
    public int LicenseInUse { get; set; }
    public int LicensePurchased { get; set; }
}
