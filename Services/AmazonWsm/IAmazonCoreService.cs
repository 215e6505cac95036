using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SecretsManager;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models;
using Models.Context;
using Models.Filtering;
using System.Data;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Shared AWS and portal helpers: auditing, error logging, role assumption, account and region
    /// lookup, retry and backoff values, email sending, password expiry and directory updates.
    /// Jitter is read with GetJitter and replaced by GetNewJitterValue for the next call, so the
    /// value stays the same until that refresh is called. GetSleep takes the retry number plus
    /// account and region, so the backoff is computed per retry for that account and region. Some
    /// audit and email methods are synchronous and return void, so their failures cannot be
    /// awaited. Only AddErrorHandling returns Task, and its username defaults to "System". The two
    /// AddAudit overloads differ by the extra event fields and the actionRequired flag. Several
    /// send methods return bool to report the result, while the others return void. DefaultBucket
    /// names the S3 bucket shared by cost analysis and session data.
    /// </summary>
    public interface IAmazonCoreService
    {
        /// <summary>
        /// Name of default S3 bucket - Cost Optimiser and Web Portal session data
        /// </summary>
        string DefaultBucket { get; }

        /// <summary>
        /// Add an Audit Event
        /// </summary>
        /// <param name="message">Audit message</param>
        /// <param name="workSpace">Audit WorkSpace</param>
        /// <param name="userName">Audit username</param>
        void AddAudit(string message, string workSpace, string userName);

        /// <summary>
        /// Audit trail for debugging auto-provision feature
        /// </summary>
        /// <param name="message">Addtional information</param>
        /// <param name="auditevent">Event being reported</param>
        /// <param name="username">Username logged</param>
        /// <param name="eventby">who set the event flag</param>
        /// <param name="eventtype">Enumeration of events to report</param>
        /// <param name="actionRequired">Attention needed?</param>
        void AddAudit(string message, string workSpace, string username, string eventby, string eventName, bool actionRequired = false, int eventtype = 0);

        /// <summary>
        /// Add an error or a warning
        /// </summary>
        /// <param name="message"></param>
        /// <param name="file"></param>
        /// <param name="function"></param>
        /// <param name="severity"></param>
        /// <param name="exception"></param>
        /// <param name="username"></param>
        Task AddErrorHandling(string message, string file, string function, LoggingSeverity severity, Exception exception = null, string username = "System");

        /// <summary>
        /// Get the alternate form of an email address
        /// </summary>
        /// <param name="email">The email address to examine</param>
        /// <returns>The alternate email address in some situations</returns>
        string AlternateEmail(string email);

        /// <summary>
        /// Overload that takes the WsmContext from the caller, so the lookup uses that context
        /// rather than one chosen internally.
        /// </summary>
        string AlternateEmail(string email, WsmContext db);

        /// <summary>
        /// Get temporary credentials for the role
        /// </summary>
        /// <param name="account">Account Id for the role</param>
        /// <param name="role">Role name to assume</param>
        /// <returns></returns>
        Task<SessionAWSCredentials> AssumeRole(string account, string role);

        /// <summary>
        /// Check for imminent password expiry
        /// </summary>
        /// <returns></returns>
        bool CheckPasswords(string account);

        /// <summary>
        /// Get AWSAccount for supplied AWS account Id
        /// </summary>
        /// <param name="accountid">The Id of the account</param>
        /// <returns>An AWSAccount object</returns>
        AWSAccount GetAccountforWs(string accountid);

        /// <summary>
        /// Get the AWS Accounts identified in the portal configuration
        /// </summary>
        /// <returns></returns>
        Task<List<AWSAccount>> GetAccounts();

        /// <summary>
        /// Get a list of all AWS Regions that support AppStream
        /// </summary>
        /// <returns></returns>
        Task<List<string>> GetAwsAppStreamRegions();

        /// <summary>
        /// Get a list of all AWS Regions that support WorkSpaces
        /// </summary>
        /// <returns></returns>
        Task<List<string>> GetAwsRegions();

        /// <summary>
        /// Get WorkSpaces connection alias
        /// </summary>
        /// <param name="client">The amazon client</param>
        /// <param name="aliasId">The alias Id</param>
        /// <returns> Connection Alias response</returns>
        Task<DescribeConnectionAliasesResponse> GetConnectionAliasAsync(AmazonWorkSpacesClient client, string aliasId);

        /// <summary>
        /// Get a list of WorkSpaces directories with friendly display name
        /// </summary>
        Task<List<WorkspaceDirectory>> GetDirectories();

        /// <summary>
        /// Get AWS jitter value
        /// </summary>
        /// <returns></returns>
        int GetJitter();

        /// <summary>
        /// Get a new value for jitter (to be used on next call)
        /// </summary>
        void GetNewJitterValue();

        /// <summary>
        /// Password expiration date
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        DateTime? GetPasswordExpirationDate(System.DirectoryServices.DirectoryEntry entry);

        /// <summary>
        /// Get exception retries
        /// </summary>
        /// <returns></returns>
        int GetRetries();

        /// <summary>
        /// Get AWS backoff value
        /// </summary>
        /// <param name="retry"></param>
        /// <returns></returns>
        int GetSleep(int retry, string account, string region);

        /// <summary>
        /// Rate exceptions count
        /// </summary>
        /// <returns></returns>
        int RateExceptionsCount();

        /// <summary>
        /// Send an email regarding an imminently deleted WorkSpace
        /// </summary>
        /// <param name="WorkSpaceId">The id of the WorkSpaces being deleted</param>
        /// <param name="deleteDate">The deletion day</param>
        bool SendDeleteScheduled(string recipientemail, string WorkSpaceId, string deleteDate);

        /// <summary>
        /// Send an email to an individual
        /// </summary>
        /// <param name="message">Email message object</param>
        void SendEmail(System.Net.Mail.MailMessage message);

        /// <summary>
        /// Send an email to an individual using the portal email template for registration
        /// </summary>
        /// <param name="username">The user's username</param>
        /// <param name="regcode">Registration code for the WorkSpace</param>
        /// <param name="password">The user's password</param>
        /// <param name="directorycode">Directory where workspace lives</param>
        void SendEmail(string recipientemail, string username, string regcode, string password, string directorycode);

        /// <summary>
        /// Send an email to an individual user with password expiry date
        /// </summary>
        /// <param name="expirydate"></param>
        void SendPasswordExpiry(string recipientemail, DateTime expirydate, string wsref, string domain);

        /// <summary>
        /// Send an email to an individual user with password expiry date
        /// </summary>
        /// <param name="expirydate"></param>
        void SendPasswordExpiry(string recipientemail, DateTime expirydate, string wsref, string domain, string fn, string sn);

        /// <summary>
        /// Send an email to an individual user that their WorkSpace has been created
        /// </summary>
        /// <param name="username">The user's username</param>
        /// <param name="regcode">Registration code for the WorkSpace</param>
        bool SendWorkSpaceCreated(string recipientemail, string username, string regcode, string workspaceId);

        /// <summary>
        /// Dlls are having issues with picking up IEnummerable lists so this convert a list to a datatable <typeparamref name="Datatable"/>
        /// </summary>
        /// <typeparam name="T">Type of list to convert to datatable </typeparam>
        /// <param name="items"></param>
        DataTable ToDataTable<T>(List<T> items);

        /// <summary>
        /// Send request to update fields on AD Object
        /// </summary>
        /// <param name="userName">username of user to update</param>
        /// <param name="email">new email address</param>
        /// <param name="givenName">new first name</param>
        /// <param name="surname">new surname</param>
        void UpdateEmail(string userName, string email, string givenName, string surname);

        /// <summary>
        /// Write to a log
        /// </summary>
        /// <param name="Message"></param>
        void WriteToFile(string Message);
    }
}
