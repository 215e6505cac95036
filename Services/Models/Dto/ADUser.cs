/*
 * Directory user details: display, first and last names, email and user name.
 */
namespace Models.Dto;

public class ADUser
{
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string UserName { get; set; }
}
