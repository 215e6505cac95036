/*
 * Carries an optional ASP.NET Core Identity role for the role create view.
 */
using Microsoft.AspNetCore.Identity;

namespace WSM.ViewModels.Role;

public class CreateViewModel
{
    public IdentityRole? Role { get; set; }
}
