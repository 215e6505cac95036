/*
 * Groups every settings section that the configuration page edits into one SettingsViewModel, with
 * one child model per section, plus two small models for directory validation results and log
 * viewing. The sections are plain property bags: a controller fills each child, and the view binds
 * fields by nested names such as Portal.SessionTimeout, which is how a post fills each child back
 * in. Nullable ints let number boxes post a blank as null, while a non-nullable int or DateTime
 * rejects a blank post during binding.
 */
using Models;
using Models.Dto;
using System.ComponentModel.DataAnnotations;


namespace WSM.ViewModels.Configuration
{
    public class SettingsViewModel
    {
        public LicenseViewModel Licensing { get; set; }
        public PortalViewModel Portal { get; set; }
        public ActiveDirectoryViewModel ActiveDirectory { get; set; }
        public AmazonWebServicesViewModel Aws { get; set; }
        public RemoteServiceAccountViewModel RemoteService { get; set; }
        public SmtpViewModel Smtp { get; set; }
        public ApplicationsViewModel Apps { get; set; }
        public AutoChangeComputeTypeViewModel AutoChangeComputeType { get; set; }
    }

    /// <summary>
    /// Licence figures. Purchased and InUse are separate counts, so any headroom is their
    /// difference; for example, 50 purchased and 42 in use leaves 8.
    /// </summary>
    public class LicenseViewModel
    {
        public String Version { get; set; }
        public int Purchased { get; set; }
        public int InUse { get; set; }
        public DateTime Expiry { get; set; }
        public bool UpgradeAvailable { get; set; }
    }

    /// <summary>
    /// Portal-wide options grouped under the inline headings, with the OIDC, proxy, update server
    /// and audit log values beside their flags.
    /// </summary>
    public class PortalViewModel
    {
        //Self-Service
        public bool DisableSelfService { get; set; }
        //OIDC
        public bool OIDCAuthentication { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Authority { get; set; }
        public string LoginButtonName { get; set; }
        /// <summary>
        /// Nullable, so a blank box binds null, and any reader must choose its own fallback.
        /// </summary>
        public int? SessionTimeout { get; set; }
        public string PortalURL { get; set; }
        //User Actions
        public bool UserChangePassword { get; set; }
        public bool UserRestore { get; set; }
        public bool UserMigrate { get; set; }
        public bool UserRebuild { get; set; }

        //Background Administration
        public bool DisableScheduler { get; set; }

        //Activity Reporting
        public bool ActivityReporting { get; set; }
        public string ReportEmail { get; set; }
        public int? RetentionDays { get; set; }

        public bool UseSystemProxy { get; set; }
        public string ProxyAddress { get; set; }

        public bool Wsus { get; set; }
        public bool WsusHttps { get; set; }
        public string WsusUrl { get; set; }
        /// <summary>
        /// A port number; nothing here limits it to 1 through 65535, so any int the form posts will
        /// bind.
        /// </summary>
        public int? WsusPort { get; set; }

        public bool ShowAuditLog { get; set; }
        public int? EventsToDisplay { get; set; }
    }

    /// <summary>
    /// Directory connection settings for the primary domain plus the forest account, with Domains
    /// listing directory accounts.
    /// </summary>
    public class ActiveDirectoryViewModel
    {
        public bool Forest { get; set; }
        public string ForestAccount { get; set; }
        public string ForestPasswordDecrypted { get; set; }
        public string PreferredDomain { get; set; }
        public string ADUser { get; set; }
        public string ADPwdDecrypted { get; set; }
        public string NetBiosName { get; set; }
        public string FQDN { get; set; }
        public string DefaultUserOU { get; set; }
        public bool DisableDeleteComputerObject { get; set; }
        public bool DisableLDAPs { get; set; }
        public List<DirectoryAccount> Domains { get; set; }
    }
    /// <summary>
    /// Cloud platform options grouped under the inline headings; the AppStream, cost optimizer,
    /// auto-delete and auto-provision groups each pair a switch with its values.
    /// </summary>
    public class AmazonWebServicesViewModel
    {
        //Multi-Account
        public bool MultiAccount { get; set; }
        public string AccountId { get; set; }

        //Platform
        public bool WorkSpaces { get; set; }
        public bool WorkSpacesWeb { get; set; }
        public bool AppStream { get; set; }

        //Application Bundles
        public bool AwsBundles { get; set; }
        //Cost Optimization
        public bool CostOptimizer { get; set; }
        public bool DryRun { get; set; }
        public bool Reboot { get; set; }
        //AWS Settings
        public string Region { get; set; }
        public string LogGroup { get; set; }
        public string CostBucket { get; set; }

        public string COVersion { get; set; }

        /// <summary>
        /// The choices for COVersion, which holds the selected one.
        /// </summary>
        public List<string> COVersions { get; set; }
        //AppStream Settings
        public string AppStreamBucket { get; set; }
        public string AppStreamSettings { get; set; }

        //WorkSpaces Settings
        public string RebootTag { get; set; }
        public int? ServiceUpdateFrequency { get; set; }
        //Auto Delete User Volume
        public bool AutoDelete { get; set; }
        /// <summary>
        /// Both day counts are nullable, so leaving either box blank binds null rather than zero.
        /// </summary>
        public int? AutoDeleteDays { get; set; }
        public int? AutoDeleteSafetyDays { get; set; }
        public bool AutoDeleteAutoStop { get; set; }
        public bool AutoDeleteSimulate { get; set; }

        //Auto-Provisioning
        public bool AutoProvision { get; set; }
        /// <summary>
        /// Non-nullable, so a blank box fails binding with a model state error; ASTimeout behaves
        /// the same way.
        /// </summary>
        public int APFrequency { get; set; }
        public bool UnhealthyReboot { get; set; }
        public bool FixedValues { get; set; }
        //Auto Support Tool
        public bool GlobalAST { get; set; }
        public int ASTimeout { get; set; }

        //Assigned WorkSpace User
        public bool DisplayRealName { get; set; }
        public bool DisplayUsername { get; set; }
        //Multi-Region Replication
        public bool MMR { get; set; }

        public bool TerminateStandby { get; set; }

        //Encrypt volumes by default
        public bool DisableEncryptByDefault { get; set; }
        public bool CustomKMSKey { get; set; }

        public List<AWSAccount> Accounts { get; set; }
        public List<WorkspacesWebConfiguration> WorkspacesWebConfigurations { get; set; }

    }

    /// <summary>
    /// Carries the SetupError list for display.
    /// </summary>
    public class ValidateActiveDirectoryViewModel
    {
        public List<SetupError> SetupErrors { get; set; }
    }

    /// <summary>
    /// Carries the log file contents as a list of strings for display.
    /// </summary>
    public class ViewLogViewModel
    {
        public List<string> LogFileContents { get; set; }
    }
}
