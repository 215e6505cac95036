/*
 * Links one user name to one group name, keyed by an integer Id.
 */
namespace Models;

public class AppGroupUser
{
    public int Id { get; set; }
    public string GroupName { get; set; }
    public string UserName { get; set; }
}
