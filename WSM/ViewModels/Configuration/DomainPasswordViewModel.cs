/*
 * Binds the per-domain settings for a custom change-password page and its email: the visible
 * texts, the labels for each password rule, a password length, and the three password entry
 * fields. No property carries [Required] or a length limit, so any string can arrive null from a
 * post, and readers must allow for that. CustomPasswords holds the existing entries, which can be
 * listed beside the edit form.
 */
using Models;
using System.ComponentModel.DataAnnotations;
using System.Net.NetworkInformation;

namespace WSM.ViewModels.Configuration
{
    public class DomainPasswordViewModel
    {
        public bool NewEntry { get; set; }

        /// <summary>
        /// Nullable, so a post without an id binds null instead of failing.
        /// </summary>
        public int? Id { get; set; }

        public List<CustomPassword> CustomPasswords { get; set; }

        public string Domain { get; set; }

        [Display(Name = "Password Text")]
        public string PasswordText { get; set; }

        [Display(Name = "Email Subject")]
        public string Subject { get; set; }

        [Display(Name = "Email Text")]
        public string EmailText { get; set; }

        [Display(Name = "Page Title")]
        public string PageTital { get; set; }

        //----------- Change Password -----------
        [Display(Name = "Current Password")]
        public string CurrentPassword { get; set; }

        [Display(Name = "New Password")]
        public string NewPassword { get; set; }

        [Display(Name = "Confirm Password")]
        public string ConfirmPassword { get; set; }

        [Display(Name = "Save Button Text")]
        public string ButtonText { get; set; }

        /// <summary>
        /// It has no Display attribute, so its label falls back to the property name.
        /// </summary>
        public string LowerCase { get; set; }

        [Display(Name = "Upper Case Text")]
        public string UpperCase { get; set; }

        [Display(Name = "Number Text")]
        public string Number { get; set; }

        [Display(Name = "Special Char Text")]
        public string SpecialChar { get; set; }

        [Display(Name = "Password Length Text")]
        public string PasswordLengthText { get; set; }

        [Display(Name = "Instruction Text")]
        public string InstructionText { get; set; }

        [Display(Name = "Password Length")]
        public int? PasswordLength { get; set; }

    }
}
