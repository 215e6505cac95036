/*
 * Holds the setup sign-in details. Only Email is required by validation, and IsSuperAdminSetup
 * marks the super admin case.
 */
using System.ComponentModel.DataAnnotations;

namespace WSM.ViewModels.Setup;

public class AuthenticationViewModel
{
    [Required]
    public string Email { get; set; }
    public string FirstName { get; set; }
    public bool IsSuperAdminSetup { get; set; }
    public string LastName { get; set; }
    public string Password { get; set; }
}
