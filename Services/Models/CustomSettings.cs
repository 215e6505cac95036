/*
 * Stored application-wide settings: display and logging options, simulation switches for
 * auto-delete and password expiry, and nullable counts such as password expiry days, events to
 * display and update frequency that can be left unset.
 */
namespace Models;

public class CustomSettings
{
    public int Id { get; set; }
    public string AlternateEmailAdAttribute { get; set; }
    public bool AutoDeleteSimulate { get; set; }
    public bool CustomKMSKey { get; set; }
    public bool DisableEncryptByDefault { get; set; }
    public bool DisplayRealName { get; set; }
    public bool DisplayUsername { get; set; }
    public string EIMSecret { get; set; }
    public int? EventsToDisplay { get; set; }
    public bool GetAlterateEmailFromAD { get; set; }
    /// <summary>
    /// LogLevel is a plain int, and no range is enforced here.
    /// </summary>
    public int LogLevel { get; set; }
    public bool MMR { get; set; }
    public bool NonWorkSpacePasswordReminder { get; set; }
    public int? PasswordExpiryDays { get; set; }
    public bool PasswordExpirySimulate { get; set; }
    public bool ShowAuditLog { get; set; }
    public bool TerminateStandby { get; set; }
    public int? UpdateFrequency { get; set; }
    public bool WorkspaceWeb { get; set; }
}
