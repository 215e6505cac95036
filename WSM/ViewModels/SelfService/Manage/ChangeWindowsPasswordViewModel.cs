/*
 * Backs a self-service Windows password change form. Data annotations check the current, new and
 * confirmation passwords on post, and the remaining properties carry policy details such as
 * password age and expiry flags, along with screen text and error or success messages, back to the
 * view.
 */
using System.ComponentModel.DataAnnotations;
using Models;

namespace WSM.ViewModels.SelfService.Manage;

public class ChangeWindowsPasswordViewModel
{
    public string? Email { get; set; }
    /// <summary>
    /// Allows 6 to 100 characters; the message fills {0} with the display name and {2} with the
    /// minimum, giving "The Current Password must be at least 6 characters long."
    /// </summary>
    [Required]
    [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
    [DataType(DataType.Password)]
    [Display(Name = "Current Password")]
    public string? OldPassword { get; set; }
    [Required]
    [StringLength(100, ErrorMessage = "The {0} must be at least {2} characters long.", MinimumLength = 6)]
    [DataType(DataType.Password)]
    [Display(Name = "Password")]
    public string NewPassword { get; set; }

    /// <summary>
    /// Not required by itself, but Compare fails whenever the value differs from NewPassword, so an
    /// empty confirmation against a filled new password is rejected.
    /// </summary>
    [DataType(DataType.Password)]
    [Display(Name = "Confirm password")]
    [Compare("NewPassword", ErrorMessage = "The password and confirmation password do not match.")]
    public string? ConfirmPassword { get; set; }
    public int PasswordLength { get; set; }
    public string? ScreenText { get; set; }
    
    public string? ErrorMessage { get; set; }
    public string? SuccessMessage { get; set; }

    public CustomPassword? CustomPassword { get; set; }
    public int? LastChangedDays { get; set; }
    public bool PasswordDoesntExpire { get; set; }
    public bool UserCannotChangePassword { get; set; }
}
