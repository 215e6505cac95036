/*
 * Holds a named tag with a FixedValues flag; its TagValue rows point back to it through TagNameId.
 */
namespace Models;

public class TagName
{
    public int Id { get; set; }
    public bool FixedValues { get; set; }
    public string Name { get; set; }
}
