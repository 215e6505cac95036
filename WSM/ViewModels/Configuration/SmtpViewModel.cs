/*
 * Holds the SMTP connection settings and the password-expiry email options. GetAlterateEmailFromAD
 * chooses whether the alternate address comes from the attribute named in
 * AlternateEmailAdAttribute.
 */
namespace WSM.ViewModels.Configuration;

public class SmtpViewModel
{
    public string AlternateEmail { get; set; }
    public string AlternateEmailAdAttribute { get; set; }
    public string FromEmail { get; set; }
    public bool GetAlterateEmailFromAD { get; set; }
    /// <summary>
    /// PasswordExpiryDays, SMTPPort and UpdateFrequency are nullable, so an empty form field binds
    /// to null instead of failing.
    /// </summary>
    public int? PasswordExpiryDays { get; set; }
    public bool PasswordExpiryEmails { get; set; }
    public bool PasswordExpirySimulate { get; set; }
    public string SMTPPassword { get; set; }
    public int? SMTPPort { get; set; }
    public string SMTPServer { get; set; }
    public bool SMTPTLS { get; set; }
    public string SMTPUser { get; set; }
    public int? UpdateFrequency { get; set; }
}
