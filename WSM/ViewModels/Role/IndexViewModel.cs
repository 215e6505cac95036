/*
 * Carries the ASP.NET Core Identity roles listed on the role index view.
 */
using Microsoft.AspNetCore.Identity;


namespace WSM.ViewModels.Role;

public class IndexViewModel
{
    public IEnumerable<IdentityRole> Roles { get; set; }
}
