/*
 * Holds one user, their email confirmation state, two role-name lists (Roles and UserRoles), and
 * the selected role and user ids.
 */
using Models;

namespace WSM.ViewModels.User;

public class DetailsViewModel
{
    public bool EmailConfirmed { get; set; }
    public List<string> Roles { get; set; }
    public WsmUser User { get; set; }
    public string RoleId { get; set; }
    public string UserId { get; set; }
    public List<string> UserRoles { get; set; }
}
