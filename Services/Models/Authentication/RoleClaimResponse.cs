/*
 * Holds one role claim as type and value, tagged with the role id, a group label and a Selected
 * flag.
 */
namespace Models.Authentication;

public class RoleClaimResponse
{
    public string Group { get; set; }
    public string RoleId { get; set; }
    public bool Selected { get; set; }
    public string Type { get; set; }
    public string Value { get; set; }
}
