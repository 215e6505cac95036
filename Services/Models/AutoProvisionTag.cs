/*
 * Holds one tag name and value pair, tied to a profile by ProfileId.
 */
namespace Models;

public class AutoProvisionTag
{
    public int Id { get; set; }
    public int ProfileId { get; set; }
    public string TagName { get; set; }
    public string TagValue { get; set; }
}
