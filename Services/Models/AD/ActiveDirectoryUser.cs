/*
 * Holds one directory user's profile as plain settable properties: every value is text except
 * Status, a bool, and none is validated or derived.
 */
namespace Models.AD;

public class ActiveDirectoryUser
{
    public string Company { get; set; }
    public string Country { get; set; }
    public string Department { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string Guid { get; set; }
    public string LastName { get; set; }
    public string PasswordExpiry { get; set; }
    public bool Status { get; set; }
    public string UserGroup { get; set; }
    public string UserName { get; set; }
}
