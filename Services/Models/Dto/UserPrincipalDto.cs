/*
 * Directory account details: user name, given name, surname, email and an enabled flag.
 */
namespace Models.Dto;

public class UserPrincipalDto
{
    public string EmailAddress { get; set; }
    public bool Enabled { get; set; }
    public string GivenName { get; set; }
    public string Surname { get; set; }
    public string Username { get; set; }
}
