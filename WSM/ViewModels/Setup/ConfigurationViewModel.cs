/*
 * Backs the portal setup form, which collects account, licensing, proxy, directory, mail,
 * scheduling, cost, AppStream, tagging and self-service settings in one model. Data annotations
 * require the core account, region, license and directory fields and cap most strings at 350
 * characters. Five secret strings are held as ciphertext, and each has a companion property
 * excluded from entity mapping. That property decrypts on read and encrypts on write through
 * StringCipher, so callers can work with plaintext while the stored field keeps the encrypted
 * text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Models.Encryption;

namespace WSM.ViewModels.Setup;

public class ConfigurationViewModel
{
    public bool IsPortalConfigured { get; set; }
    public int LicInUse { get; set; }

    /// <summary>
    /// Required rejects null, empty or whitespace input, and StringLength caps the value at 350
    /// characters; every capped field in this class reuses this same error message.
    /// </summary>
    [Required]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string Account { get; set; }

    [Display(Name = "Use System Proxy")]
    public bool UseSystemProxy { get; set; }

    [Display(Name = "Proxy Address")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? ProxyAddress { get; set; }

    /// <summary>
    /// The license key binds to Id and must be present for the form to pass validation.
    /// </summary>
    [Display(Name = "License Key")]
    [Required]
    public string Id { get; set; }

    public bool IsValid { get; set; }
    public DateTime ExpiryDate { get; set; }
    [Required]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string Region { get; set; }

    [Display(Name = "Alternate Email Tag")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? AlternateEmail { get; set; }
    [Display(Name = "Show AWS Bundles")]
    public bool AwsBundles { get; set; }

    /// <summary>
    /// Declared nullable, yet Required still fails validation when the value is null or blank; the
    /// same holds for FQDN, DefaultUserOU, ADUser and ADPwd.
    /// </summary>
    [Required]
    [Display(Name = "NetBios Name")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? NetBiosName { get; set; }

    [Required]
    [Display(Name = "FQDN")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? FQDN { get; set; }

    [Required]
    [Display(Name = "Default User OU")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? DefaultUserOU { get; set; }

    [Display(Name = "Remote Management Username")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? RemoteUser { get; set; }

    /// <summary>
    /// When set through RemotePwdDecrypted this field receives ciphertext, and the 350 character
    /// cap is checked against whatever text is bound here.
    /// </summary>
    [Display(Name = "Remote Management Password")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? RemotePwd { get; set; }

    [Display(Name = "SMTP Server ")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? SMTPServer { get; set; }
    /// <summary>
    /// Nullable, so a blank port field binds to null instead of producing a model state error.
    /// </summary>
    [Display(Name = "SMTP Port ")]
    public int? SMTPPort { get; set; }

    [Display(Name = "SMTP User ")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? SMTPUser { get; set; }

    /// <summary>
    /// Stored SMTP password text; SMTPPwdDecrypted reads and writes it in plaintext form.
    /// </summary>
    [Display(Name = "SMTP Password ")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? SMTPPwd { get; set; }

    [Display(Name = "SMTP Use TLS ")]
    public bool SMTPTLS { get; set; }
    [Display(Name = "Disable Scheduler ")]
    public bool DisableScheduler { get; set; }

    [Display(Name = "Default Email Address ")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? FromEmail { get; set; }

    [Display(Name = "Cost Optimizer Bucket ")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? CostBucket { get; set; }

    [Required]
    [Display(Name = "AD Service Account ")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? ADUser { get; set; }

    [Required]
    [Display(Name = "AD Service Password ")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? ADPwd { get; set; }

    [Display(Name = "Password Expiry Emails ")]
    public bool PEmails { get; set; }


    [Display(Name = "AD Group Applications ")]
    public bool Applications { get; set; }

    [Display(Name = "Admin Group ")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? AdminGroup { get; set; }

    [Display(Name = "Enable RDP ")]
    public bool RDP { get; set; }

    [Display(Name = "Enable DameWare ")]
    public bool DameWare { get; set; }

    [Display(Name = "AWS Cost Optimiser ")]
    public bool CostOptimizer { get; set; }

    [Display(Name = "Dry Run Mode ")]
    public bool DryRun { get; set; }

    [Display(Name = "Auto Reboot")]
    public bool Reboot { get; set; }

    [Display(Name = "Auto Reboot Tag Name")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? RebootTag { get; set; }


    [Display(Name = "Application Group Prefix")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? AppGroup { get; set; }


    /// <summary>
    /// Retention days and update frequency are nullable, so blank input binds to null, and no range
    /// rule limits the values entered.
    /// </summary>
    [Display(Name = "Statistics Retention Days")]
    public int? RetentionDays { get; set; }


    [Display(Name = "WorkSpace Service Update Frequency (mins)")]
    public int? ServiceUpdateFrequency { get; set; }

    [Display(Name = "Auto Change WorkSpace")]
    public bool AutoChange { get; set; }

    [Display(Name = "Portal URL")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? PortalURL { get; set; }

    /// <summary>
    /// The four processor and memory percentages are nullable ints with no range attribute, so any
    /// integer passes validation, including negatives or values above 100.
    /// </summary>
    [Display(Name = "Low Processor %")]
    public int? LPU { get; set; }
    [Display(Name = "High Processor %")]
    public int? HPU { get; set; }
    [Display(Name = "Low Memory %")]
    public int? LMU { get; set; }
    [Display(Name = "High Memory %")]
    public int? HMU { get; set; }

    [Display(Name = "Multiple Domains")]
    public bool Forest { get; set; }
    [Display(Name = "Multiple Account")]
    public bool MultiAccount { get; set; }

    public string ErrorMessage { get; set; }

    [Display(Name = "User Change Password")]
    public bool UserChangePassword { get; set; }
    [Display(Name = "User Rebuild")]
    public bool UserRebuild { get; set; }
    [Display(Name = "User Restore")]
    public bool UserRestore { get; set; }
    [Display(Name = "User Migrate")]
    public bool UserMigrate { get; set; }

    [Display(Name = "Cloudpaging Applications")]
    public bool CloudPaging { get; set; }

    /// <summary>
    /// Cloudpaging credentials; the plaintext view of the password is NumecentPasswordPwdDecrypted.
    /// </summary>
    [Display(Name = "Cloudpaging Username")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? NumecentAccount { get; set; }

    [Display(Name = "Cloudpaging Password")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? NumecentPassword { get; set; }

    [Display(Name = "WorkSpaces")]
    public bool WorkSpaces { get; set; }
    [Display(Name = "Activity Reporting")]
    public bool ActivityReporting { get; set; }
    [Display(Name = "AppStream")]
    public bool AppStream { get; set; }

    [Display(Name = "AppStream Bucket ")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? AppStreamBucket { get; set; }

    [Display(Name = "AppStream Settings Bucket")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? AppStreamSettings { get; set; }

    /// <summary>
    /// ASTimeout and APFrequency are non-nullable ints, so a blank field gives a model state error
    /// on binding instead of becoming null.
    /// </summary>
    [Display(Name = "AutoStop Timeout")]
    public int ASTimeout { get; set; }
    [Display(Name = "Use Global AutoStop Time")]
    public bool GlobalAST { get; set; }

    [Display(Name = "Auto Delete")]
    public bool AutoDelete { get; set; }

    [Display(Name = "Auto Delete Days")]
    public int? AutoDeleteDays { get; set; }

    /// <summary>
    /// Nullable like AutoDeleteDays, so a blank value binds to null and no range rule applies.
    /// </summary>
    [Display(Name = "Safety Days Before Termination")]
    public int? AutoDeleteSafetyDays { get; set; }
    [Display(Name = "Auto Provision")]
    public bool AutoProvision { get; set; }

    [Display(Name = "Unhealthy Reboot")]
    public bool UnhealthyReboot { get; set; }

    [Display(Name = "AppSteam Dynamic Apps Group")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? AppStreamAppGroup { get; set; }

    [Display(Name = "Dynamic Apps File Path")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? DynAppPath { get; set; }

    [Display(Name = "Enable Dynamic Apps")]
    public bool DynamicApps { get; set; }

    [Display(Name = "Restrict Tag Names")]
    public bool TagNames { get; set; }

    [Display(Name = "Fixed Tag Values")]
    public bool FixedValues { get; set; }

    [Display(Name = "Auto Provision Frequency")]
    public int APFrequency { get; set; }
    public bool OnPremise { get; set; }

    [Display(Name = "FSA Password")]
    [StringLength(350, ErrorMessage = "Description Max Length is 350")]
    public string? ForestPassword { get; set; }

    /// <summary>
    /// Reading calls StringCipher.Decrypt on ForestPassword and returns null when nothing is
    /// stored. Writing a non-null value replaces ForestPassword with StringCipher.Encrypt of that
    /// value under a fixed key argument, and writing null is ignored, so the stored ciphertext
    /// stays as it was. NotMapped keeps this computed value out of the entity mapping.
    /// </summary>
    [NotMapped]
    public string? ForestPasswordDecrypted
    {
        get
        {
            if (this.ForestPassword != null)
            {
                return StringCipher.Decrypt(ForestPassword);
            }
            return null;
        }
        set
        {
            if (value != null)
            {
                this.ForestPassword = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");

            }
        }
    }
    /// <summary>
    /// Works like ForestPasswordDecrypted, over ADPwd: a null stored value reads as null, null
    /// writes are ignored, and any other write replaces ADPwd with ciphertext.
    /// </summary>
    [NotMapped]
    public string? ADPwdDecrypted
    {
        get
        {
            if (this.ADPwd != null)
            {
                return StringCipher.Decrypt(ADPwd);
            }
            return null;
        }
        set
        {
            if (value != null)
            {
                this.ADPwd = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");

            }
        }
    }
    /// <summary>
    /// Works like ForestPasswordDecrypted, over SMTPPwd, with the same null handling.
    /// </summary>
    [NotMapped]
    public string? SMTPPwdDecrypted
    {
        get
        {
            if (this.SMTPPwd != null)
            {
                return StringCipher.Decrypt(SMTPPwd);
            }
            return null;
        }
        set
        {
            if (value != null)
            {
                this.SMTPPwd = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");

            }
        }
    }
    /// <summary>
    /// Works like ForestPasswordDecrypted, over RemotePwd, with the same null handling.
    /// </summary>
    [NotMapped]
    public string? RemotePwdDecrypted
    {
        get
        {
            if (this.RemotePwd != null)
            {
                return StringCipher.Decrypt(RemotePwd);
            }
            return null;
        }
        set
        {
            if (value != null)
            {
                this.RemotePwd = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");

            }
        }
    }
    /// <summary>
    /// Works like ForestPasswordDecrypted, over NumecentPassword, with the same null handling.
    /// </summary>
    [NotMapped]
    public string? NumecentPasswordPwdDecrypted
    {
        get
        {
            if (this.NumecentPassword != null)
            {
                return StringCipher.Decrypt(NumecentPassword);
            }
            return null;
        }
        set
        {
            if (value != null)
            {
                this.NumecentPassword = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");

            }
        }
    }
}
