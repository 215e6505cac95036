/*
 * Stored text for a custom password-change page and its email: labels for the current, new and
 * confirm fields, hints for upper case, lower case, digits and special characters, and a length.
 */
namespace Models;

public class CustomPassword
{
    public int Id { get; set; }
    public string ButtonText { get; set; }
    public string ConfirmPassword { get; set; }
    public string CurrentPassword { get; set; }
    public string Domain { get; set; }
    public string EmailText { get; set; }
    public string InstructionText { get; set; }
    public string LowerCase { get; set; }
    public string NewPassword { get; set; }
    public string Number { get; set; }
    /// <summary>
    /// PageTital is spelled as it stands; renaming it renames the stored column.
    /// </summary>
    public string PageTital { get; set; }
    /// <summary>
    /// Nullable, so the length can be left unset.
    /// </summary>
    public int? PasswordLength { get; set; }
    public string PasswordLengthText { get; set; }
    public string PasswordText { get; set; }
    public string SpecialChar { get; set; }
    public string Subject { get; set; }
    public string UpperCase { get; set; }
}
