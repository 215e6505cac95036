/*
 * Holds the portal-wide settings record, keyed by a Guid, which the configuration controller
 * loads, edits and saves back whole. Secrets are stored as ciphertext in plain string properties.
 * Each secret has an unmapped ...Decrypted companion that decrypts through StringCipher when read
 * and encrypts when written. The licence check keeps its own fingerprints in Hash and Salt in the
 * same way and sets isValid, ExpiryTime and LicenseCount. Most other members are flags and values
 * that the settings forms copy in and out.
 */
using Models.Encryption;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models;

public class PortalConfiguration
{
    public Guid Id { get; set; }
    public string ADPwd { get; set; }
    /// <summary>
    /// Being unmapped, this property is never stored; only ADPwd is. Reading it decrypts ADPwd, or
    /// gives null when ADPwd is null. Writing it encrypts the value into ADPwd, and a null write is
    /// ignored, so the stored ciphertext stays as it was.
    /// </summary>
    [NotMapped]
    public string ADPwdDecrypted
    {
        get { return ADPwd != null ? StringCipher.Decrypt(ADPwd) : null; }
        set { if (value != null) ADPwd = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER"); }
    }
    public string ADUser { get; set; }
    public int APFrequency { get; set; }
    public int APIJitter { get; set; }
    public int APIRetry { get; set; }
    public int ASTimeout { get; set; }
    public string AccountId { get; set; }
    public bool ActivityReporting { get; set; }
    public string AdminGroup { get; set; }
    public string AlternateEmail { get; set; }
    public string AppGroup { get; set; }
    public bool AppStream { get; set; }
    public string AppStreamAppGroup { get; set; }
    public string AppStreamBucket { get; set; }
    public string AppStreamGrpContext { get; set; }
    public bool Applications { get; set; }
    public string Authority { get; set; }
    public bool AutoChange { get; set; }
    public bool AutoDelete { get; set; }
    public bool AutoDeleteAutoStop { get; set; }
    public int? AutoDeleteDays { get; set; }
    /// <summary>
    /// Set to the current time only when AutoDelete goes from off to on in SaveChangesWorkSpaces;
    /// turning AutoDelete off does not clear it.
    /// </summary>
    public DateTime AutoDeleteEnabledDate { get; set; }
    public int? AutoDeleteSafetyDays { get; set; }
    public bool AutoProvision { get; set; }
    public bool AwsBundles { get; set; }
    public string COVersion { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public bool CloudPaging { get; set; }
    public string CostBucket { get; set; }
    public bool CostOptimizer { get; set; }
    public DateTime CreatedTime { get; set; }
    public bool DameWare { get; set; }
    public string DefaultUserOU { get; set; }
    public bool DisableDeleteComputerObject { get; set; }
    public bool DisableLDAPs { get; set; }
    public bool DisableScheduler { get; set; }
    public bool DisableSelfService { get; set; }
    public bool DryRun { get; set; }
    public string DynAppPath { get; set; }
    public bool DynamicApps { get; set; }
    /// <summary>
    /// Moved to one month ahead by each successful licence check; after a failed check the portal
    /// is marked invalid once this time has passed.
    /// </summary>
    public DateTime ExpiryTime { get; set; }
    public string FQDN { get; set; }
    public bool Forest { get; set; }
    public string ForestAccount { get; set; }
    public string ForestPassword { get; set; }
    /// <summary>
    /// Works like ADPwdDecrypted, over ForestPassword. When the posted forest password is blank,
    /// SaveChangesActiveDirectory assigns back the current value, which re-encrypts it.
    /// </summary>
    [NotMapped]
    public string ForestPasswordDecrypted
    {
        get { return ForestPassword != null ? StringCipher.Decrypt(ForestPassword) : null; }
        set { if (value != null) ForestPassword = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER"); }
    }
    public string FromEmail { get; set; }
    public bool GlobalAST { get; set; }
    public bool HAMaster { get; set; }
    public bool HASql { get; set; }
    public bool HAWeb { get; set; }
    public int? HMU { get; set; }
    public int? HPU { get; set; }
    /// <summary>
    /// Holds the encrypted day of year of the licence expiry, written on a successful check and
    /// compared with ExpiryTime.DayOfYear when a check fails.
    /// </summary>
    public string Hash { get; set; }
    /// <summary>
    /// Unmapped view of Hash. Example: a successful check whose ExpiryTime falls on day 41 stores
    /// "41"; if ExpiryTime later reads as day 51, a failing check sees the mismatch.
    /// </summary>
    [NotMapped]
    public string HashDecrypted
    {
        get { return Hash != null ? StringCipher.Decrypt(Hash) : null; }
        set { if (value != null) Hash = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER"); }
    }
    public int? LMU { get; set; }
    public int? LPU { get; set; }
    public int? LicenseCheckFailedCount { get; set; }
    /// <summary>
    /// Overwritten with the reported purchased count on every licence check, valid or not.
    /// </summary>
    public int LicenseCount { get; set; }
    public string LogGroup { get; set; }
    public string LoginButtonName { get; set; }
    public string MSRA { get; set; }
    public bool MultiAccount { get; set; }
    public bool MultiRegion { get; set; }
    public string NetBiosName { get; set; }
    public string NumecentAccount { get; set; }
    public bool OIDCAuthentication { get; set; }
    public bool OnPremise { get; set; }
    public bool PEmails { get; set; }
    public string PortalURL { get; set; }
    public string PreferredDomain { get; set; }
    public string ProxyAddress { get; set; }
    public bool RDP { get; set; }
    public bool Reboot { get; set; }
    public string RebootTag { get; set; }
    public string Region { get; set; }
    public string RemotePwd { get; set; }
    /// <summary>
    /// Uses the same pattern over RemotePwd; a blank posted password leaves it unchanged in
    /// SaveChangesRemoteService.
    /// </summary>
    [NotMapped]
    public string RemotePwdDecrypted
    {
        get { return RemotePwd != null ? StringCipher.Decrypt(RemotePwd) : null; }
        set { if (value != null) RemotePwd = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER"); }
    }
    public string RemoteUser { get; set; }
    public string ReportEmail { get; set; }
    public int? RetentionDays { get; set; }
    public int? SMTPPort { get; set; }
    public string SMTPPwd { get; set; }
    /// <summary>
    /// Uses the same pattern over SMTPPwd; SaveChangesSmtp assigns it only when a non-empty
    /// password is posted.
    /// </summary>
    [NotMapped]
    public string SMTPPwdDecrypted
    {
        get { return SMTPPwd != null ? StringCipher.Decrypt(SMTPPwd) : null; }
        set { if (value != null) SMTPPwd = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER"); }
    }
    public string SMTPServer { get; set; }
    public bool SMTPTLS { get; set; }
    public string SMTPUser { get; set; }
    /// <summary>
    /// Holds the encrypted purchased licence count as text, written together with Hash on a
    /// successful check.
    /// </summary>
    public string Salt { get; set; }
    /// <summary>
    /// Unmapped view of Salt; a failing check compares it as text with LicenseCount, for example
    /// "50" against 50.ToString().
    /// </summary>
    [NotMapped]
    public string SaltDecrypted
    {
        get { return Salt != null ? StringCipher.Decrypt(Salt) : null; }
        set { if (value != null) Salt = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER"); }
    }
    public int? ServiceUpdateFrequency { get; set; }
    public int? SessionTimeout { get; set; }
    public bool TagNames { get; set; }
    public bool UnhealthyReboot { get; set; }
    public bool UpdateComputerDescription { get; set; }
    public DateTime UpdateTime { get; set; }
    public bool UseSystemProxy { get; set; }
    public bool UserChangePassword { get; set; }
    public bool UserMigrate { get; set; }
    public bool UserRebuild { get; set; }
    public bool UserRestore { get; set; }
    public string Version { get; set; }
    public bool WorkSpaces { get; set; }
    public bool Wsus { get; set; }
    public bool WsusHttps { get; set; }
    public int? WsusPort { get; set; }
    public string WsusUrl { get; set; }
    /// <summary>
    /// Licence state written by UpdateLicensingConfiguration.
    /// </summary>
    public bool isValid { get; set; }
}
