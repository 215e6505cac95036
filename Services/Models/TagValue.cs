/*
 * Holds one value listed under the TagName whose Id is TagNameId.
 */
namespace Models;

public class TagValue
{
    public int Id { get; set; }
    public int TagNameId { get; set; }
    public string Value { get; set; }
}
