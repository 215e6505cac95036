/*
 * Provides the shared back-end operations of a WorkSpaces management portal. It loads API retry
 * and jitter settings from the database into static fields and turns them into randomised backoff
 * times. It writes audit and error rows to the database, falling back to a daily text file, and
 * uses AWS clients or STS role credentials to list WorkSpaces directories across every stored
 * account and region. It also reads or seeds the region table, checks Active Directory password
 * expiry for workspace users or whole domains, and sends SMTP notifications built from stored
 * templates whose {{placeholders}} are filled at send time. Each operation creates and disposes
 * its own WsmContext from the factory, so the only shared state is the static MaxRetries and
 * Jitter values and the file lock taken from LoggingService.
 */
using Directory = System.IO.Directory;
using Amazon;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.CostExplorer;
using Amazon.CostExplorer.Model;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.SecurityToken;
using Amazon.WorkSpaces;
using Hangfire.Storage.Monitoring;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using System.Data;
using System.DirectoryServices;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;

using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Database access happens through short-lived contexts created per call, so the instance holds
    /// no open connection between calls and its methods do not depend on being called in a set
    /// order; failures in the AWS calls, the password check and the email senders are logged and
    /// turned into null, false or partial results, except in SendEmail(MailMessage), which
    /// rethrows.
    /// </summary>
    public class AmazonCoreService : IAmazonCoreService
    {

        private IDbContextFactory<WsmContext> _contextFactory;
        IConfiguration _configuration;
        ILoggingService _loggingService;
        /// <summary>
        /// Starts empty and is not assigned anywhere in this class, so DefaultBucket normally falls
        /// through to the configuration value.
        /// </summary>
        private string _defaultBucket = string.Empty;
        /// <summary>
        /// Static, so the value loaded by the most recently constructed instance applies to every
        /// instance; GetSleep compares the caller's retry number against it to detect an exhausted
        /// retry sequence.
        /// </summary>
        public static int MaxRetries;
        /// <summary>
        /// Static upper bound for the random part of the backoff, shared by every instance without
        /// locking; GetSleep raises it after throttling and GetNewJitterValue lowers it step by
        /// step.
        /// </summary>
        public static int Jitter;

        public AmazonCoreService(IDbContextFactory<WsmContext> contextFactory, IConfiguration configuration,ILoggingService loggingService)
        {
            _contextFactory = contextFactory;
            _configuration = configuration;
            // Both reads query the database during construction and fall back to defaults (5
            // retries, jitter 3000) when no PortalConfiguration row exists or the query throws,
            // and each new instance overwrites the static values for all instances.
            MaxRetries = GetRetries();
            Jitter = GetJitter();
            _loggingService = loggingService;
        }
        public string DefaultBucket
        {
            get
            {

                // A null or empty field counts as unset, so the configuration lookup below runs on
                // every get.
                if (!string.IsNullOrEmpty(_defaultBucket))
                {
                    return _defaultBucket;
                }
                else
                {
                    // Yields null when the AppSettings:AWSDefaultBucket key is absent from
                    // configuration.
                    return _configuration.GetSection("AppSettings:AWSDefaultBucket").Value;
                }
            }
}



        /// <summary>
        /// Asks the WorkSpaces client passed in for connection aliases in that client's account and
        /// region, writing a trace line to the daily log file first.
        /// </summary>
        public async Task<Amazon.WorkSpaces.Model.DescribeConnectionAliasesResponse> GetConnectionAliasAsync(AmazonWorkSpacesClient client, string aliasId)
        {
            List<string> aliasIds = new List<string>();
                aliasIds.Add(aliasId);
            try
            {

                WriteToFile("AS3779 Get Connection Alias" + DateTime.Now.ToString());
              

                // The request carries no filters or paging token, so a single call returns one
                // page of whatever the service lists for the client's account and region.
                Amazon.WorkSpaces.Model.DescribeConnectionAliasesRequest request = new Amazon.WorkSpaces.Model.DescribeConnectionAliasesRequest() { };
                



                return await client.DescribeConnectionAliasesAsync(request);
            }
            catch (Exception ex)
            {
                // Any exception is written to the log file with the local time and turned into
                // null, so callers must check the result before use.
                WriteToFile("Error Getting Connection Alias " + ex.Message + DateTime.Now.ToString());
                return null;

            }
        }
      
            /// <summary>
            /// Lowers the shared Jitter by one per call while it is 350 or more, so repeated calls
            /// stop at 349; GetSleep treats 349 or less as too small and resets it to 1000.
            /// Example: 351 becomes 350, then 349, and the next GetSleep call starts from 1000.
            /// </summary>
            public void GetNewJitterValue()
            {
              
                
                if(Jitter >= 350)
                {
                    Jitter =  Jitter - 1;
                }
            }

            /// <summary>
            /// Reads APIJitter from the first PortalConfiguration row, or returns 3000 when there
            /// is no row or the query throws.
            /// </summary>
            public int GetJitter()
            {

                // The context is created outside the try block, so only failures of the query
                // itself are turned into the default value.
                using (WsmContext context = _contextFactory.CreateDbContext())
                {
                    try
                    {

                        PortalConfiguration? portalConfiguration = context.PortalConfiguration.FirstOrDefault();
                        if (portalConfiguration == null)
                        {
                            return 3000;
                        }

                        return portalConfiguration!.APIJitter;



                    }
                    catch (Exception ex)
                    {
                        return 3000;

                    }
                }


            }

            /// <summary>
            /// Reads APIRetry from the first PortalConfiguration row, or returns 5 when there is no
            /// row or the query throws; the constructor stores the result in the static MaxRetries.
            /// </summary>
            public int GetRetries()
            {

                // As in GetJitter, only exceptions raised inside the try block become the default
                // value.
                using (WsmContext context = _contextFactory.CreateDbContext())
                {
                    try
                    {

                        PortalConfiguration? portalConfiguration = context.PortalConfiguration.FirstOrDefault();
                        if (portalConfiguration == null)
                        {
                            return 5;
                        }

                        return portalConfiguration!.APIRetry;



                    }
                    catch (Exception ex)
                    {
                        return 5;

                    }
                }


            }

            /// <summary>
            /// Returns a randomised backoff for the given attempt number, scaled linearly by that
            /// number, and records a rate-exceeded event when the attempt equals MaxRetries. The
            /// backoff is computed from Jitter before any increase, so the increase only affects
            /// later calls.
            /// </summary>
            public int GetSleep(int retry, string account, string region)
            {

                Random random = new Random();
                // Values of 349 or less, including zero or a negative number loaded from
                // configuration, are replaced by 1000 before use, which also keeps the upper bound
                // passed to Next above its lower bound of 1.
                if (Jitter <= 349)
                {
                    Jitter = 1000;
                }
                // Next(1, Jitter) gives a value from 1 to Jitter minus 1, which is then multiplied
                // by retry. Example: Jitter 3000 and retry 3 give a value between 3 and 8997,
                // while retry 0 always gives 0.
                int backoffTime = random.Next(1, Jitter) * retry;
                // Only an exact match with MaxRetries counts as exhausted, so attempt numbers
                // above it skip the logging and the increase.
                if (retry == MaxRetries)
                {
                    using (WsmContext context = _contextFactory.CreateDbContext())
                    {


                        // The row stores the Jitter in force for this attempt, before the increase
                        // below, along with the account and region; RateExceptionsCount later
                        // counts these rows.
                        RateExceededLog log = new RateExceededLog() { Exceeded = true, TimeStamp = DateTime.Now, Accountid = account, Regionid = region, DynamicJitter = Jitter };


                        context.RateExceededLogs!.Add(log);
                        // A failing save is not caught here and propagates to the caller, and the
                        // Jitter increase below is then skipped.
                        context.SaveChanges();
                    }
                    // Each exhausted retry sequence widens the range for every later caller.
                    // Example: after two exhausted sequences, 3000 becomes 4000 and then 5000.
                    // Only GetNewJitterValue steps it back down, one unit per call.
                    Jitter = Jitter + 1000;
                    WriteToFile("AWS API Rate Exceeded " + retry.ToString() + " " + DateTime.Now.ToString());

                }


                return backoffTime;
            }

        

        /// <summary>
        /// Writes an Information-level system audit row built from message, workSpace, username,
        /// eventby and eventName. Every exception, including a database outage, is swallowed, so
        /// auditing does not interrupt the caller and a lost audit leaves no trace.
        /// </summary>
        public void AddAudit(string message,string workSpace, string username,string eventby, string eventName,bool actionRequired,int eventtype)
        {
            try
            {
                using (WsmContext context = _contextFactory.CreateDbContext())
                {

                    // The timestamp is local time, as in every other log writer in this class.
                    WsmLog auditLog = new WsmLog() { LogDateTime = DateTime.Now
                        , User = username
                        ,EventBy=eventby,EventName=eventName 
                        ,Severity=LoggingSeverity.Information
                        ,LogSource = LogSource.System
                        , Message = message
                        ,ActionRequired =false,WorkSpace = workSpace};



                    context.WsmLogs.Add(auditLog);
                    context.SaveChanges();
                }


            }
            catch(Exception ex)
            {


            }
        }

        /// <summary>
        /// Stores a log row with the message, location, method, severity, user and full exception
        /// text. If creating or saving that row fails, only the message is appended to the daily
        /// log file so the error is not lost. File errors in that fallback are not caught and reach
        /// the awaiting caller.
        /// </summary>
        public async Task AddErrorHandling(string message,string file,string function, LoggingSeverity severity,Exception exception = null, string username= "System")
        {
            try
            {

                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    WsmLog log = new WsmLog() { Message = message, Location = file, Method = function,Severity=severity,  LogDateTime = DateTime.Now,User=username, Exception = exception?.ToString() };

                    if (exception != null)
                    {

                        // Frame 0 is the deepest frame, where the exception was thrown rather than
                        // where it was caught; without symbol files GetFileLineNumber returns 0,
                        // and 0 is what gets stored.
                        StackTrace st = new StackTrace(exception, true); // Create a stack trace from the exception
                        StackFrame frame = st.GetFrame(0); // Get the stack frame of the first method in the trace
                        int line = frame.GetFileLineNumber(); // Get the line number in the source code
                        log.LineNumber = line;

                    }
                    await db.WsmLogs.AddAsync(log);
                    await db.SaveChangesAsync();

                }
            }
            catch (Exception ex)
            {

                // The Logs folder under the application's base directory is created on demand, so
                // the first fallback write on a new install does not fail on a missing folder.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // One file per local calendar day: the short date follows the current culture, and
                // its slashes become underscores so the date adds no path separators. WriteToFile
                // builds the same name, so both write to one file.
                string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/','_') + ".txt");

                // The lock object belongs to LoggingService, so every writer that takes it is
                // serialised within this process; the lock covers the whole if/else statement that
                // follows, but separate processes are not coordinated by it.
                lock (LoggingService._fileLock)
                if (!System.IO.File.Exists(logFilePath))
                {
                    // Create a new file
                    using (StreamWriter sw = System.IO.File.CreateText(logFilePath))
                    {
                        sw.WriteLine(message);

                    }
                }
                else
                {
                    using (StreamWriter sw = System.IO.File.AppendText(logFilePath))
                    {
                        sw.WriteLine(message);


                    }
                }
            }
        }
        

        /// <summary>
        /// Calls STS with the process's default credential chain to assume the given role, using
        /// the account id as the session name, and packs the temporary key, secret and token into
        /// SessionAWSCredentials. On any failure it writes to the log file and returns null, so
        /// callers must handle a null result.
        /// </summary>
        public async Task<SessionAWSCredentials> AssumeRole(string account, string role)
        {

            var request = new Amazon.WorkSpaces.Model.DescribeWorkspaceDirectoriesRequest();
            try
            {

                using AmazonSecurityTokenServiceClient stsClient = new AmazonSecurityTokenServiceClient();

                // RoleArn must be a full role ARN; a numeric account id fits the character rules
                // STS applies to RoleSessionName.
                Amazon.SecurityToken.Model.AssumeRoleRequest assumeRoleRequest = new Amazon.SecurityToken.Model.AssumeRoleRequest
                {
                    RoleArn = role,
                    RoleSessionName = account
                };

                // No DurationSeconds is set, so the STS default of one hour applies, and nothing
                // is cached, so every call makes a new STS request.
                Amazon.SecurityToken.Model.AssumeRoleResponse assumeRoleResponse = await stsClient.AssumeRoleAsync(assumeRoleRequest);

                string accessKeyId = assumeRoleResponse.Credentials.AccessKeyId;
                string sessionToken = assumeRoleResponse.Credentials.SessionToken;
                string secretAccessKey = assumeRoleResponse.Credentials.SecretAccessKey;

                // SessionAWSCredentials keeps these values as given and does not renew them when
                // the session expires.
                return new SessionAWSCredentials(accessKeyId, secretAccessKey, sessionToken);

            }
            catch (Exception ex)
            {
                WriteToFile("AS 2997 Unable to assume role for account " + account + " - " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Counts the RateExceededLog rows written by GetSleep over the 24 hours before now. The
        /// window rolls in local time, so the figure drops as old rows age out instead of resetting
        /// at midnight. Database errors are not caught here and reach the caller.
        /// </summary>
        public int RateExceptionsCount()
        {
            using (WsmContext context = _contextFactory.CreateDbContext())
            {
                DateTime threshold = DateTime.Now.AddHours(-24);


                return context.RateExceededLogs.Where(x=>x.TimeStamp >= threshold).Count();
            }
        }

        /// <summary>
        /// Returns the SystemName of every stored region, first seeding eleven default regions into
        /// an empty table, so callers such as GetDirectories have regions to work through on a
        /// fresh database. On error it logs a Critical entry and returns whatever list was loaded
        /// so far, possibly empty.
        /// </summary>
        public async Task<List<string>> GetAwsRegions()
        {
            List<string> regions = new List<string>();

            try
            {

            
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                regions = await db.Regions.Select(x => x.SystemName).ToListAsync();
                // Seeding happens only on an empty table, so a table holding even one row is never
                // topped up and regions edited or removed by an administrator stay that way.
                if (regions.Count == 0)
                {

                    // RegionName is the display label and SystemName the API region code later
                    // passed to RegionEndpoint.GetBySystemName; AppStreamAvailable is what
                    // GetAwsAppStreamRegions filters on.
                    db.Regions.Add(new Region() { RegionName = "London", SystemName = "eu-west-2", AppStreamAvailable = false });
                    db.Regions.Add(new Region() { RegionName = "Ireland", SystemName = "eu-west-1", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Oregon", SystemName = "us-west-2", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "North Virgina", SystemName = "us-east-1", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Frankfurt", SystemName = "eu-central-1", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Montreal", SystemName = "ca-central-1", AppStreamAvailable = false });
                    db.Regions.Add(new Region() { RegionName = "Sao Paulo", SystemName = "sa-east-1", AppStreamAvailable = false });
                    db.Regions.Add(new Region() { RegionName = "Singapore", SystemName = "ap-southeast-1", AppStreamAvailable =true });
                    db.Regions.Add(new Region() { RegionName = "Sydney", SystemName = "ap-southeast-2", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Tokyo", SystemName = "ap-northeast-1", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Seoul", SystemName = "ap-northeast-2", AppStreamAvailable = true });
                    await db.SaveChangesAsync();
                    // The list is reloaded from the table after saving instead of being built from
                    // the rows above, so the result matches what was stored.
                    regions = db.Regions.Select(x => x.SystemName).ToList();

                }
                return regions;
            }
            }
            catch (Exception ex)
            {
                // AddErrorHandling falls back to the log file itself, so this catch only throws if
                // that file fallback fails.
                await AddErrorHandling(ex.Message, "AmazonCoreService", "GetAwsRegions", LoggingSeverity.Critical, ex);

            }
            return regions;

        }

        /// <summary>
        /// Returns only regions flagged as AppStream-capable, seeding the default region list when
        /// the table is empty. Returns an empty list on error.
        /// </summary>
        public async Task<List<string>> GetAwsAppStreamRegions()
        {

            try
            {


            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                // With the seeded set, eight of the eleven regions carry the flag; London,
                // Montreal and Sao Paulo do not.
                List<string> regions = await db.Regions.Where(x=>x.AppStreamAvailable == true).Select(x => x.SystemName).ToListAsync();
                // The table may hold regions with none flagged for AppStream. In that case the
                // default set is not added again, so only an empty table is seeded.
                if (regions.Count == 0 && !await db.Regions.AnyAsync())
                {

                    db.Regions.Add(new Region() { RegionName = "London", SystemName = "eu-west-2", AppStreamAvailable = false });
                    db.Regions.Add(new Region() { RegionName = "Ireland", SystemName = "eu-west-1", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Oregon", SystemName = "us-west-2", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "North Virgina", SystemName = "us-east-1", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Frankfurt", SystemName = "eu-central-1", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Montreal", SystemName = "ca-central-1", AppStreamAvailable = false });
                    db.Regions.Add(new Region() { RegionName = "Sao Paulo", SystemName = "sa-east-1", AppStreamAvailable = false });
                    db.Regions.Add(new Region() { RegionName = "Singapore", SystemName = "ap-southeast-1", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Sydney", SystemName = "ap-southeast-2", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Tokyo", SystemName = "ap-northeast-1", AppStreamAvailable = true });
                    db.Regions.Add(new Region() { RegionName = "Seoul", SystemName = "ap-northeast-2", AppStreamAvailable = true });
                    await db.SaveChangesAsync();
                    // Filtered again after seeding, so the returned list follows the stored flags
                    // and not the seeding code.
                    regions = await db.Regions.Where(x => x.AppStreamAvailable == true).Select(x => x.SystemName).ToListAsync();

                }
                return regions;
            }
            }
            catch (Exception ex)
            {
                await AddErrorHandling(ex.Message, "AmazonCoreService", "GetAwsAppStreamREgions", LoggingSeverity.Critical, ex);


            }
            // Reached only through the catch block, so a failure gives callers an empty list
            // rather than null.
            return new List<string>();
        }
        /// <summary>
        /// Loads every stored AWS account with no filter or ordering; the context that tracked the
        /// entities is disposed on return, so later changes to them are not saved through it.
        /// </summary>
        public async Task<List<AWSAccount>> GetAccounts()
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return await db.AWSAccounts.ToListAsync();
            }
        }

        /// <summary>
        /// Returns the first account whose AccountId matches exactly, or null when none does; a
        /// missing account is not treated as an error here.
        /// </summary>
        public AWSAccount GetAccountforWs(string accountid)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return db.AWSAccounts.FirstOrDefault(x => x.AccountId == accountid);
            }
        }

        /// <summary>
        /// Converts a list into a DataTable with one column per public instance property of T and
        /// one row per item, reading values through reflection.
        /// </summary>
        public DataTable ToDataTable<T>(List<T> items)
        {
            // The table takes the element type's short name, so a List<AWSAccount> gives a table
            // named AWSAccount.
            DataTable dataTable = new DataTable(typeof(T).Name);


            //Get all the properties

            PropertyInfo[] Props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // Columns are added by name only, so each one takes DataTable's default column type of
            // string.
            foreach (PropertyInfo prop in Props)
            {

                //Setting column names as Property names

                dataTable.Columns.Add(prop.Name);

            }

            // An empty list gives a table that has its columns but no rows.
            foreach (T item in items)

            {

                // Values are filled in Props order, the same order used to add the columns, so
                // each value lands under its own property's column whatever order reflection
                // returns.
                var values = new object[Props.Length];

                for (int i = 0; i < Props.Length; i++)

                {

                    //inserting property values to datatable rows

                    values[i] = Props[i].GetValue(item, null);

                }

                dataTable.Rows.Add(values);

            }


            return dataTable;

        }

        /// <summary>
        /// Sends a prepared message through the SMTP server, port, user, password and TLS flag
        /// stored in the first PortalConfiguration row, adding the first recipient's alternate
        /// address when one exists.
        /// </summary>
        public void SendEmail(MailMessage message)
        {

            PortalConfiguration portalConfigurations;
            using (WsmContext context = _contextFactory.CreateDbContext())
            {
                // The context is disposed before any SMTP work, so no database connection stays
                // open during the send.
                portalConfigurations = context.PortalConfiguration.FirstOrDefault();
            }
            
            string smtpAddress = portalConfigurations.SMTPServer;
            int portNumber = (int)portalConfigurations.SMTPPort;
            string emailFromAddress = portalConfigurations.SMTPUser;
            string password = portalConfigurations.SMTPPwdDecrypted;
            // The alternate address is looked up for the first To recipient only and is added as
            // an extra To address, not as a copy.
            string myString = AlternateEmail(message.To.FirstOrDefault().Address);

            using SmtpClient smtp = new SmtpClient(smtpAddress, portNumber);

            // In SmtpClient, EnableSsl means STARTTLS on the given port; implicit TLS connections
            // are not supported by that class.
            smtp.EnableSsl = portalConfigurations.SMTPTLS;
            smtp.Credentials = new NetworkCredential(emailFromAddress, password);
            if (!string.IsNullOrEmpty(myString))
            {
                message.To.Add(myString);
            }
            try
            {
                smtp.Send(message);
            }
            catch (Exception ex)
            {

                WriteToFile("Error sending Email " + ex.Message + DateTime.Now.ToString());
                // Unlike the other senders in this class, this one rethrows after logging, so
                // callers see SMTP failures.
                throw;
            }

        }

        /// <summary>
        /// Appends one line to the daily log file under the application's base directory, creating
        /// the Logs folder and the file as needed. Every exception, including an unwritable folder
        /// or file, is swallowed, so logging does not break the caller but can drop lines without
        /// notice.
        /// </summary>
        public void WriteToFile(string Message)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // Uses the same daily name as the fallback in AddErrorHandling: the culture's
                // short date with slashes replaced by underscores.
                string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt");

                // Shares LoggingService's lock so this write cannot interleave with the others in
                // the same process.
                lock (LoggingService._fileLock)
                if (!System.IO.File.Exists(logFilePath))
                {
                    // Create a new file
                    using (StreamWriter sw = System.IO.File.CreateText(logFilePath))
                    {
                        sw.WriteLine(Message);

                    }
                }
                else
                {
                    using (StreamWriter sw = System.IO.File.AppendText(logFilePath))
                    {
                        sw.WriteLine(Message);


                    }
                }
            }
            catch (Exception ex)
            { }
        }


        /// <summary>
        /// Runs the password-expiry reminder pass and returns false only for an invalid license or
        /// a failure outside the inner handlers. It reads the account's workspaces and settings,
        /// then takes one of three branches: every user of every stored domain, a single
        /// portal-wide domain, or one domain per directory of the account. For each user found it
        /// works out the expiry and then logs, skips or emails through SendPasswordExpiry. Per-user
        /// and per-domain errors are logged and the pass continues.
        /// </summary>
        public bool CheckPasswords(string account)
        {
                try
            {
                using (WsmContext context = _contextFactory.CreateDbContext())
                {

                    // All workspaces of the account are loaded once; the single-domain branch
                    // walks them directly and the per-directory branch groups them by DirectoryId.
                    List<DirectoryWorkspace> workspaces = context.DirectoryWorkspaces.Where(x=>x.Account == account).ToList();

                    CustomSettings customSettings = context.CustomSettings.FirstOrDefault();
                    // A missing settings row is created with defaults (7-day warning, simulation
                    // off, log level 3) and saved, so the checks below can rely on customSettings
                    // and later runs find the row.
                    if (customSettings == null)
                    {
                        CustomSettings newSettings = new CustomSettings() { PasswordExpiryDays = 7, AutoDeleteSimulate = false,PasswordExpirySimulate=false , LogLevel = 3 };
                        context.CustomSettings.Add(newSettings);
                        context.SaveChanges();
                        customSettings = newSettings;
                    }
                    // Anonymous types compare by value, so Distinct leaves one entry per directory
                    // and account pair; since all rows share the given account, that is one entry
                    // per directory.
                    var distinctlist = workspaces.Select(x => new { x.DirectoryId, x.Account }).Distinct().ToList();


                    PortalConfiguration portalConfigurations = context.PortalConfiguration.FirstOrDefault();
                    // An invalid license returns false before any directory is contacted or email
                    // sent; a missing configuration row throws here and ends in the outer catch,
                    // which also returns false.
                    if (!portalConfigurations.isValid)
                    {
                        WriteToFile("AS 7434 License Not Valid " + DateTime.Now.ToString());
                        return false;
                    }

                    //for the below you can have several domains and then you need to select the user from active directory
                    if (portalConfigurations.PEmails && customSettings.NonWorkSpacePasswordReminder)
                    {
                        // Domains come from every stored directory account, not only those of the
                        // given account, so this branch checks all users of every configured
                        // domain on each call and ignores the workspace list.
                        var nonworkspacedomains = context.DirectoryAccounts
                                            .Select(x => new { Domain = x.Domain })
                                            .Distinct()
                                            .ToList();

                        foreach (var d in nonworkspacedomains)
                        {
                            try
                            {
                                // When several stored rows share a domain, the first one's
                                // credentials are used.
                                DirectoryAccount directoryAccount = context.DirectoryAccounts.FirstOrDefault(x => x.Domain == d.Domain);


                                // Binds with the stored service account; a wrong password or an
                                // unreachable domain throws here and is logged for that domain,
                                // and the remaining domains are still checked.
                                using var ctx = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);
                                using PrincipalSearcher searcher = new PrincipalSearcher(new UserPrincipal(ctx));

                                // An empty UserPrincipal used as a query filter matches every user
                                // object, so FindAll walks all users in the domain.
                                foreach (UserPrincipal user in searcher.FindAll())
                                {
                                    try
                                    {
                                        bool neverExpire = user.PasswordNeverExpires;
                                        DateTime? lastPasswordChange = user.LastPasswordSet;


                                        // The underlying DirectoryEntry is needed because the
                                        // computed expiry attribute is not exposed by
                                        // UserPrincipal.
                                        DirectoryEntry entry = (DirectoryEntry)user.GetUnderlyingObject();


                                        // A null result, for no expiry or one that never ends,
                                        // makes expirationDate.Value below throw, and the per-user
                                        // catch logs it and moves to the next user.
                                        DateTime? expirationDate = GetPasswordExpirationDate(entry);


                                        if (!neverExpire && portalConfigurations.PEmails && !string.IsNullOrEmpty(user.EmailAddress))
                                        {
                                            // The warning window opens at midnight on the day that
                                            // lies PasswordExpiryDays before expiry. Example:
                                            // expiry 10 days ahead with 7 configured opens the
                                            // window 3 days ahead at 00:00, so no email goes out
                                            // yet; from then until expiry, each run sends again.
                                            DateTime emailExpiry = expirationDate.Value.AddDays(-customSettings.PasswordExpiryDays.Value).Date;

                                            // Already-expired is tested first and
                                            // not-yet-in-window second, so an email can only be
                                            // sent between the window's opening and the expiry
                                            // itself.
                                            if (expirationDate <= DateTime.Now)
                                            {

                                                WriteToFile("AS 10130 Check Password Allready Expired " + user.SamAccountName + " " + DateTime.Now.ToString());

                                            }
                                            else
                                            if(DateTime.Now < emailExpiry)
                                            {
                                                WriteToFile("AS 10135 Password doesnt expire till " + expirationDate + " " + DateTime.Now.ToString());
                                            }
                                            else if (!customSettings.PasswordExpirySimulate)
                                            {
                                                // wsref is empty because these users are not tied to
                                                // a workspace, and the names come from the directory
                                                // through the overload that takes given name and
                                                // surname.
                                                SendPasswordExpiry(user.EmailAddress, expirationDate.Value, "", directoryAccount.NetBios, user.GivenName, user.Surname);
                                                WriteToFile("AS 10142 Password Expiry email sent to  " + user.EmailAddress + " expires on " + expirationDate + " " + DateTime.Now.ToString());
                                            }
                                            else
                                            {
                                                WriteToFile("AS 10148 Simulate Password Expiry email not sent to  " + user.EmailAddress + " expires on " + expirationDate + " " + DateTime.Now.ToString());
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteToFile("Check Password Error " + ex.Message + " " + DateTime.Now.ToString());
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteToFile("AS 10224 Cannot connect to domain " + d.Domain + " " + DateTime.Now.ToString());
                            }
                        }
                    }

                    //else single domain
                    else if (!portalConfigurations.Forest && portalConfigurations.PEmails)
                    {
                        // Single-domain mode binds once with the portal-wide FQDN and AD
                        // credentials and looks up each workspace's user; a bind failure is logged
                        // and ends this branch, but the method still returns true.
                        try
                        {

                            using PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, portalConfigurations.FQDN, portalConfigurations.ADUser, portalConfigurations.ADPwdDecrypted);
                            WriteToFile("AS 7655 Start Password Check Single Domain " + DateTime.Now.ToString());
                            foreach (DirectoryWorkspace workspace in workspaces)
                            {
                                try
                                {
                                    string userName = workspace.Username.Substring(workspace.Username.LastIndexOf('\\') +1);
                                    string domain = workspace.Username.Substring(0, workspace.Username.IndexOf('\\'));
                                    // FindByIdentity returns null when no user matches, and that
                                    // workspace is then skipped without a log line.
                                    UserPrincipal up = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName);
                                    if (up != null)
                                    {
                                        bool neverExpire = up.PasswordNeverExpires;
                                        DateTime? lastPasswordChange = up.LastPasswordSet;
                                        DirectoryEntry entry = (DirectoryEntry)up.GetUnderlyingObject();
                                        DateTime? expirationDate = GetPasswordExpirationDate(entry);
                                        // Email and names are copied from the directory into the
                                        // workspace row before the expiry test, so this happens
                                        // for every user found, including those whose passwords
                                        // never expire.
                                        UpdateEmail(workspace.Username, up.EmailAddress,up.GivenName,up.Surname);
                                        if (!neverExpire && portalConfigurations.PEmails && !string.IsNullOrEmpty(up.EmailAddress))
                                        {
                                            DateTime emailExpiry = expirationDate.Value.AddDays(-customSettings.PasswordExpiryDays.Value).Date;

                                            if (expirationDate <= DateTime.Now)
                                            {

                                                WriteToFile("AS 7680 Check Password Allready Expired " + up.SamAccountName + " " + DateTime.Now.ToString());

                                            }
                                            else if (DateTime.Now < emailExpiry)
                                            {
                                                WriteToFile("AS 7826 Password doesnt expiry till " + expirationDate + " " + DateTime.Now.ToString());
                                            }
                                            else if (!customSettings.PasswordExpirySimulate)
                                            {
                                                // wsref is the workspace's WorkSpId here, and the
                                                // domain prefix from the username selects the
                                                // per-domain custom text in SendPasswordExpiry.
                                                SendPasswordExpiry(up.EmailAddress, expirationDate.Value, workspace.WorkSpId, domain);
                                            }
                                            else
                                            {
                                                WriteToFile("AS 7699 Simulate Password Expiry email Not sent to  " + workspace.Email + " expires on " + expirationDate + " " + DateTime.Now.ToString());
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteToFile("Check Password Error 7453 " + ex.Message + DateTime.Now.ToString());

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteToFile("Check Password Error 7457 " + ex.Message + DateTime.Now.ToString());

                        }
                

                    }
                    else if (portalConfigurations.PEmails)
                    {

                        // Forest mode: each directory of the account is checked with its own
                        // stored credentials, and only when the owning AWS account is flagged
                        // ADIntegrated.
                        WriteToFile("AS 7655 Start Password Check Multi Domain " + account + " " + DateTime.Now.ToString());
                        foreach (var d in distinctlist)
                        {
                            // A missing AWSAccount row makes this lookup throw outside the
                            // per-directory try, which ends the whole pass through the outer catch
                            // with false.
                            if (context.AWSAccounts.FirstOrDefault(x => x.AccountId == d.Account).ADIntegrated)
                            {


                                try
                                {
                                    // The directory account is matched by DirectoryId here,
                                    // whereas the all-domains branch matches by domain name.
                                    DirectoryAccount directoryAccount = context.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == d.DirectoryId);
                                    using var ctx = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);

                                    // Each username is paired with its DirectoryWorkspaceId, and
                                    // that numeric id, not the WorkSpId, is what is later passed
                                    // as wsref.
                                    foreach (KeyValuePair<string, int> ws in workspaces.Where(x=>x.DirectoryId == d.DirectoryId).Select(x=> new KeyValuePair<string,int>(x.Username,x.DirectoryWorkspaceId)).ToList())
                                    {
                                        try
                                        {
                                            string userName = ws.Key.Substring(ws.Key.LastIndexOf('\\') + 1);
                                            string domain = ws.Key.Substring(0, ws.Key.IndexOf('\\'));
                                            UserPrincipal up = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, userName);
                                            if (up != null)
                                            {
                                                bool neverExpire = up.PasswordNeverExpires;
                                                DateTime? lastPasswordChange = up.LastPasswordSet;
                                                DirectoryEntry entry = (DirectoryEntry)up.GetUnderlyingObject();
                                                DateTime? expirationDate = GetPasswordExpirationDate(entry);

                                                UpdateEmail(ws.Key, up.EmailAddress, up.GivenName, up.Surname);
                                                if (!neverExpire && portalConfigurations.PEmails && !string.IsNullOrEmpty(up.EmailAddress))
                                                {
                                                    DateTime emailExpiry = expirationDate.Value.AddDays(-customSettings.PasswordExpiryDays.Value).Date;

                                                    if (expirationDate <= DateTime.Now)
                                                    {

                                                        WriteToFile("AS 7680 Check Password Allready Expired " + up.SamAccountName + " " + DateTime.Now.ToString());

                                                    }
                                                    else if (DateTime.Now < emailExpiry)
                                                    {
                                                        WriteToFile("AS 7883 Password doesnt expiry till " + expirationDate.Value + " " + DateTime.Now.ToString());
                                                    }
                                                    else if (!customSettings.PasswordExpirySimulate)
                                                    {
                                                        SendPasswordExpiry(up.EmailAddress, expirationDate.Value, ws.Value.ToString(), domain);
                                                        WriteToFile("AS 7699 Password Expiry email sent to  " + up.EmailAddress + " expires on " + expirationDate + " " + DateTime.Now.ToString());
                                                    }
                                                    else
                                                    {
                                                        WriteToFile("AS 7699 Simulate Password Expiry email not sent to  " + up.EmailAddress + " expires on " + expirationDate + " " + DateTime.Now.ToString());
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            WriteToFile("Check Password Error 7498 " + ex.Message + DateTime.Now.ToString());

                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteToFile("Check Password Error 7502 " + d.DirectoryId + " " + ex.Message + DateTime.Now.ToString());

                                }
                            }
                        }
                    }





                }

                // True means the pass ran to the end, not that any email was sent; per-user and
                // per-directory failures do not change it.
                return true;
            }
            catch (Exception ex)
            {
                // Failures outside the inner handlers, such as a missing AWSAccount row in forest
                // mode, end the pass with false.
                WriteToFile("Check Password Error 7511 " + ex.Message + DateTime.Now.ToString());
                return false;
            }
        }

        /// <summary>
        /// Overload that opens and disposes its own context; callers that already hold a context
        /// use the two-argument form.
        /// </summary>
        public string AlternateEmail(string email)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return AlternateEmail(email, db);
            }

        }

        /// <summary>
        /// Finds the workspace by primary email and reads its alternate address from one of two
        /// sources chosen by CustomSettings.GetAlterateEmailFromAD: the workspace's AlternateEmail
        /// field, or the value of the workspace tag whose name is stored in
        /// PortalConfiguration.AlternateEmail. Returns an empty string when nothing is found or any
        /// lookup throws, so callers test the result with IsNullOrEmpty.
        /// </summary>
        public string AlternateEmail(string email, WsmContext db)
        {
            string emailReturn = "";
            try
            {

                CustomSettings customSettings = db.CustomSettings.FirstOrDefault();


                // When several workspaces share the address, the first one returned by the query
                // is used.
                DirectoryWorkspace workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.Email == email);

                if (customSettings.GetAlterateEmailFromAD)
                {
                    //AD
                    if (!string.IsNullOrEmpty(workspace.AlternateEmail))
                    {
                        emailReturn = workspace.AlternateEmail;
                    }
                }
                else
                {

                    // The null check applies only to the tag path; on the directory path a missing
                    // workspace throws, and the catch yields the empty string.
                    if (workspace != null)
                    {

                        int workspId = workspace.DirectoryWorkspaceId;
                        string alttag = db.PortalConfiguration.FirstOrDefault().AlternateEmail;
                        if (!string.IsNullOrEmpty(alttag))
                        {
                            // The tag must belong to this workspace and carry exactly the
                            // configured name; a tag with an empty value counts as having no
                            // alternate address.
                            PortalTag tag = db.Tags.FirstOrDefault(x => x.DirectoryWorkspaceId == workspId && x.TagName == alttag);

                            if (tag != null)
                            {
                                if (!string.IsNullOrEmpty(tag.TagValue))
                                {
                                    emailReturn = tag.TagValue;
                                }

                            }
                        }
                    }
                }

            }
            catch
            {


            }
            return emailReturn;
        }
        /// <summary>
        /// Builds and sends a password-expiry email for one recipient. With PEmails on, it uses the
        /// recipient domain's CustomPassword text if one exists, else the shared PasswordExpiry
        /// template unless that template is disabled. With PEmails off, it uses the template only
        /// for recipients that match a workspace row. Placeholders for the expiry date, given name
        /// and surname are filled in, and every failure is logged and swallowed.
        /// </summary>
        public void SendPasswordExpiry(string recipientemail, DateTime expirydate, string wsref, string domain)
        {


            try
            {
                using WsmContext db = _contextFactory.CreateDbContext();
                PortalConfiguration portalConfigurations = db.PortalConfiguration.FirstOrDefault();

                EmailTemplate template = db.EmailTemplates.FirstOrDefault(x => x.TemplateName == "PasswordExpiry");

                DirectoryWorkspace? workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.Email == recipientemail);

                // The per-domain custom text takes precedence; the shared template is only tried
                // when no CustomPassword row exists for the domain.
                if (portalConfigurations.PEmails)
                {
                    CustomPassword customPassword = db.CustomPasswords.FirstOrDefault(x => x.Domain == domain);


                    if (customPassword != null)
                    {
                        // Placeholders are replaced on a tracked entity, but SaveChanges is not
                        // called on db in this method, so the stored text keeps its placeholders
                        // for the next email.
                        customPassword.EmailText = customPassword.EmailText.Replace("{{passwordExpiryDate}}", expirydate.ToShortDateString());
                        string smtpAddress = portalConfigurations.SMTPServer;
                        int portNumber = (int)portalConfigurations.SMTPPort;
                        string emailFromAddress = portalConfigurations.SMTPUser;
                        string password = portalConfigurations.SMTPPwdDecrypted;

                        using SmtpClient smtp = new SmtpClient(smtpAddress, portNumber);

                        smtp.EnableSsl = portalConfigurations.SMTPTLS;
                        smtp.Credentials = new NetworkCredential(emailFromAddress, password);

                        using MailMessage message = new MailMessage(portalConfigurations.FromEmail, recipientemail);
                        message.Subject = customPassword.Subject;
                        message.IsBodyHtml = true;
                        if (workspace != null)
                        {
                            customPassword.EmailText = customPassword.EmailText.Replace("{{givenName}}", workspace.GivenName);
                            customPassword.EmailText = customPassword.EmailText.Replace("{{surname}}", workspace.Surname);
                        }
                        else
                        {
                            customPassword.EmailText = customPassword.EmailText.Replace("{{givenName}}", "");
                            customPassword.EmailText = customPassword.EmailText.Replace("{{surname}}", "");

                        }

                        string myString = AlternateEmail(recipientemail);
                        if (!string.IsNullOrEmpty(myString))
                        {
                            message.To.Add(myString);
                        }
                        // The stored text is wrapped in a minimal HTML document because IsBodyHtml
                        // is set, so it is expected to be an HTML fragment.
                        message.Body = "<html><body> " + customPassword.EmailText + "</body></html>";
                        try
                        {
                            // Send failures are logged and swallowed, so CheckPasswords gets no
                            // signal that delivery failed.
                            smtp.Send(message);
                            WriteToFile("AS 10328 Password Expiry email sent to  " + recipientemail + " expires on " + expirydate + " "  + wsref + " " + DateTime.Now.ToString());
                        }
                        catch (Exception ex)
                        {

                            WriteToFile("AS 10332 Error sending Email " + ex.Message + DateTime.Now.ToString());
                        }
                    }
                    else if (template != null)
                    {
                        if (!template.DisableEmail)
                        {
                            // The expiry date is inserted in the current culture's short date
                            // format, as in the custom-text path.
                            template.Email = template.Email.Replace("{{passwordExpiryDate}}", expirydate.ToShortDateString());
                            string smtpAddress = portalConfigurations.SMTPServer;
                            int portNumber = (int)portalConfigurations.SMTPPort;
                            string emailFromAddress = portalConfigurations.SMTPUser;
                            string password = portalConfigurations.SMTPPwdDecrypted;

                            using SmtpClient smtp = new SmtpClient(smtpAddress, portNumber);

                            smtp.EnableSsl = portalConfigurations.SMTPTLS;
                            smtp.Credentials = new NetworkCredential(emailFromAddress, password);

                            using MailMessage message = new MailMessage(portalConfigurations.FromEmail, recipientemail);
                            message.Subject = template.Subject;
                            message.IsBodyHtml = true;

                            if (workspace != null)
                            {
                                template.Email = template.Email.Replace("{{givenName}}", workspace.GivenName);
                                template.Email = template.Email.Replace("{{surname}}", workspace.Surname);
                            }
                            else
                            {
                                template.Email = template.Email.Replace("{{givenName}}", "");
                                template.Email = template.Email.Replace("{{surname}}", "");
                            }
                            string myString = AlternateEmail(recipientemail);
                            if (!string.IsNullOrEmpty(myString))
                            {
                                message.To.Add(myString);
                            }
                            message.Body = "<html><body> " + template.Email + "</body></html>";
                            try
                            {
                                smtp.Send(message);
                                WriteToFile("AS 10426 Password Expiry email sent to  " + recipientemail + " expires on " + expirydate + " " + wsref + " " + DateTime.Now.ToString());
                            }
                            catch (Exception ex)
                            {

                                WriteToFile("AS 10430 Error sending Email " + ex.Message + DateTime.Now.ToString());
                            }
                        }
                    }
                }
                else if (workspace != null && !template.DisableEmail)
                {
                    // Reached only when PEmails is off at the time of this call; a null template
                    // throws in the condition above and is logged by the outer catch.
                    template.Email = template.Email.Replace("{{passwordExpiryDate}}", expirydate.ToShortDateString());
                    string smtpAddress = portalConfigurations.SMTPServer;
                    int portNumber = (int)portalConfigurations.SMTPPort;
                    string emailFromAddress = portalConfigurations.SMTPUser;
                    string password = portalConfigurations.SMTPPwdDecrypted;

                    using SmtpClient smtp = new SmtpClient(smtpAddress, portNumber);

                    smtp.EnableSsl = portalConfigurations.SMTPTLS;
                    smtp.Credentials = new NetworkCredential(emailFromAddress, password);

                    using MailMessage message = new MailMessage(portalConfigurations.FromEmail, recipientemail);
                    message.Subject = template.Subject;
                    message.IsBodyHtml = true;
                    if (workspace != null)
                    {
                        template.Email = template.Email.Replace("{{givenName}}", workspace.GivenName);
                        template.Email = template.Email.Replace("{{surname}}", workspace.Surname);
                    }
                    else
                    {
                        template.Email = template.Email.Replace("{{givenName}}", "");
                        template.Email = template.Email.Replace("{{surname}}", "");

                    }

                    string myString = AlternateEmail(recipientemail);
                    if (!string.IsNullOrEmpty(myString))
                    {
                        message.To.Add(myString);
                    }
                    message.Body = "<html><body> " + template.Email + "</body></html>";
                    try
                    {
                        smtp.Send(message);
                        WriteToFile("AS 7871 Password Expiry email sent to  " + recipientemail + " expires on " + expirydate + " " + wsref + " " + DateTime.Now.ToString());
                    }
                    catch (Exception ex)
                    {

                        WriteToFile("AS 7875 Error sending Email " + ex.Message + DateTime.Now.ToString());
                    }
                }

            }

            catch (Exception ex)
            {
                // Covers failures before sending, such as a missing PortalConfiguration row or
                // SMTP settings that cannot be used, and swallows them after logging.
                WriteToFile("AS 7662 Error sending Email " + ex.Message + " " + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Follows the same selection and sending flow as the four-argument overload, but fills the
        /// given name and surname from fn and sn instead of a workspace row, so users without a
        /// workspace can be addressed by name. The workspace lookup still decides whether the
        /// PEmails-off path sends anything.
        /// </summary>
        public void SendPasswordExpiry(string recipientemail, DateTime expirydate ,string wsref,string domain,string fn,string sn)
        {


            try
            {
                using WsmContext db = _contextFactory.CreateDbContext();
                PortalConfiguration? portalConfigurations = db.PortalConfiguration.FirstOrDefault();

                EmailTemplate template = db.EmailTemplates.FirstOrDefault(x => x.TemplateName == "PasswordExpiry");

                DirectoryWorkspace? workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.Email == recipientemail);

                if (portalConfigurations.PEmails)
                {
                    CustomPassword customPassword = db.CustomPasswords.FirstOrDefault(x => x.Domain == domain);


                    if (customPassword != null)
                    {
                        customPassword.EmailText = customPassword.EmailText.Replace("{{passwordExpiryDate}}", expirydate.ToShortDateString());
                        string smtpAddress = portalConfigurations.SMTPServer;
                        int portNumber = (int)portalConfigurations.SMTPPort;
                        string emailFromAddress = portalConfigurations.SMTPUser;
                        string password = portalConfigurations.SMTPPwdDecrypted;

                        using SmtpClient smtp = new SmtpClient(smtpAddress, portNumber);

                        smtp.EnableSsl = portalConfigurations.SMTPTLS;
                        smtp.Credentials = new NetworkCredential(emailFromAddress, password);

                        using MailMessage message = new MailMessage(portalConfigurations.FromEmail, recipientemail);
                        message.Subject = customPassword.Subject;
                        message.IsBodyHtml = true;
                        // String.Replace with a null replacement removes the placeholder, so a
                        // missing directory name leaves a blank rather than failing.
                        customPassword.EmailText = customPassword.EmailText.Replace("{{givenName}}", fn);
                        customPassword.EmailText = customPassword.EmailText.Replace("{{surname}}", sn);


                        string myString = AlternateEmail(recipientemail);
                        if (!string.IsNullOrEmpty(myString))
                        {
                            message.To.Add(myString);
                        }
                        message.Body = "<html><body> " + customPassword.EmailText + "</body></html>";
                        try
                        {
                            smtp.Send(message);
                            WriteToFile("AS 10328 Password Expiry email sent to  " + recipientemail + " expires on " + expirydate + " " + wsref + " " + DateTime.Now.ToString());
                        }
                        catch (Exception ex)
                        {

                            WriteToFile("AS 10332 Error sending Email " + ex.Message + DateTime.Now.ToString());
                        }
                    }
                    else if (template != null)
                    {
                        if (!template.DisableEmail)
                        {
                            template.Email = template.Email.Replace("{{passwordExpiryDate}}", expirydate.ToShortDateString());
                            string smtpAddress = portalConfigurations.SMTPServer;
                            int portNumber = (int)portalConfigurations.SMTPPort;
                            string emailFromAddress = portalConfigurations.SMTPUser;
                            string password = portalConfigurations.SMTPPwdDecrypted;

                            using SmtpClient smtp = new SmtpClient(smtpAddress, portNumber);

                            smtp.EnableSsl = portalConfigurations.SMTPTLS;
                            smtp.Credentials = new NetworkCredential(emailFromAddress, password);

                            using MailMessage message = new MailMessage(portalConfigurations.FromEmail, recipientemail);
                            message.Subject = template.Subject;
                            message.IsBodyHtml = true;


                            // As with the custom text, the edited template is a tracked entity
                            // that is never saved here, so the stored placeholders survive for
                            // later emails.
                            template.Email = template.Email.Replace("{{givenName}}", fn);
                            template.Email = template.Email.Replace("{{surname}}", sn);


                            string myString = AlternateEmail(recipientemail);
                            if (!string.IsNullOrEmpty(myString))
                            {
                                message.To.Add(myString);
                            }
                            message.Body = "<html><body> " + template.Email + "</body></html>";
                            try
                            {
                                smtp.Send(message);
                                WriteToFile("AS 10426 Password Expiry email sent to  " + recipientemail + " expires on " + expirydate + " " + wsref + " " + DateTime.Now.ToString());
                            }
                            catch (Exception ex)
                            {

                                WriteToFile("AS 10430 Error sending Email " + ex.Message + DateTime.Now.ToString());
                            }
                        }
                    }
                }
                else if (workspace != null && !template.DisableEmail)
                {
                    template.Email = template.Email.Replace("{{passwordExpiryDate}}", expirydate.ToShortDateString());
                    string smtpAddress = portalConfigurations.SMTPServer;
                    int portNumber = (int)portalConfigurations.SMTPPort;
                    string emailFromAddress = portalConfigurations.SMTPUser;
                    string password = portalConfigurations.SMTPPwdDecrypted;

                    using SmtpClient smtp = new SmtpClient(smtpAddress, portNumber);

                    smtp.EnableSsl = portalConfigurations.SMTPTLS;
                    smtp.Credentials = new NetworkCredential(emailFromAddress, password);

                    using MailMessage message = new MailMessage(portalConfigurations.FromEmail, recipientemail);
                    message.Subject = template.Subject;
                    message.IsBodyHtml = true;



                    template.Email = template.Email.Replace("{{givenName}}", fn);
                    template.Email = template.Email.Replace("{{surname}}", sn);


                    string myString = AlternateEmail(recipientemail);
                    if (!string.IsNullOrEmpty(myString))
                    {
                        message.To.Add(myString);
                    }
                    message.Body = "<html><body> " + template.Email + "</body></html>";
                    try
                    {
                        smtp.Send(message);
                        WriteToFile("AS 7871 Password Expiry email sent to  " + recipientemail + " expires on " + expirydate + " " + wsref + " " + DateTime.Now.ToString());
                    }
                    catch (Exception ex)
                    {

                        WriteToFile("AS 7875 Error sending Email " + ex.Message + DateTime.Now.ToString());
                    }
                }

            }

            catch (Exception ex)
            {
                WriteToFile("AS 7662 Error sending Email " + ex.Message + " " + DateTime.Now.ToString());
            }
        }



        /// <summary>
        /// Sends a plain-text welcome message giving the user name, the generated password and the
        /// directory code, using SMTP settings from the first PortalConfiguration row. It uses no
        /// stored template and ignores DisableEmail, and both setup and send failures are logged
        /// and swallowed.
        /// </summary>
        public void SendEmail(string recipientemail, string username, string regcode, string password,string directorycode)
        {
            try
            {

                // IsBodyHtml stays at its default of false, so the AppendLine breaks appear as
                // line breaks in the received text.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Hello, this is an automated message sent from the AWS WorkSpace Management Portal");
                sb.AppendLine();
                sb.Append("A WorkSpace has been created for ");
                sb.Append(username);
                sb.AppendLine();
                sb.AppendLine();
                sb.Append("A random password has been generated for you to pass onto the user.  They should be informed to change this password ");
                sb.Append(password);
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine("If they have not already download the AWS WorkSpace Client it can be obtained from https://clients.amazonworkspaces.com/");
                sb.AppendLine();
                sb.Append("The registration code for this directory is  ");
                sb.Append(directorycode);
                sb.AppendLine();

                PortalConfiguration portalConfigurations;
                using (WsmContext context = _contextFactory.CreateDbContext())
                {
                    // The context is disposed before any SMTP work, so no database connection is
                    // held during the send.
                    portalConfigurations = context.PortalConfiguration.FirstOrDefault();
                }
                string smtpAddress = portalConfigurations.SMTPServer;
                int portNumber = (int)portalConfigurations.SMTPPort;
                string emailFromAddress = portalConfigurations.SMTPUser;
                string pwd = portalConfigurations.SMTPPwdDecrypted;

                using SmtpClient smtp = new SmtpClient(smtpAddress, portNumber);

                smtp.EnableSsl = portalConfigurations.SMTPTLS;
                smtp.Credentials = new NetworkCredential(emailFromAddress, pwd);

                using MailMessage message = new MailMessage(portalConfigurations.FromEmail, recipientemail);
                message.Subject = "AWS WorkSpace Information";
                message.Body = sb.ToString();
                message.Subject = message.Subject;
                // The recipient's alternate address, if any, receives the same message as a second
                // To address.
                string myString = AlternateEmail(recipientemail);
                if (!string.IsNullOrEmpty(myString))
                {
                    message.To.Add(myString);
                }
                message.Body = message.Body;
                try
                {
                    smtp.Send(message);
                    WriteToFile("AS 7937 Email sent to  " + recipientemail + " " + DateTime.Now.ToString());
                }
                catch (Exception ex)
                {

                    WriteToFile("AS 7941 Error sending Email " + ex.Message + DateTime.Now.ToString());
                }
            }

            catch (Exception ex)
            {
                WriteToFile("AS 7946 Error sending Email " + ex.Message + DateTime.Now.ToString());
            }
        }



        /// <summary>
        /// Sends the WorkSpaceCreated template to the recipient and returns true when the email was
        /// sent or the template is disabled. It returns false when no SMTP server is configured, on
        /// SMTP or other errors, or when setup fails. The template is seeded with default HTML if
        /// it does not exist, then filled with the username, registration code, current date,
        /// workspace id and, when a workspace row matches the id, the user's names, compute type
        /// and IP address.
        /// </summary>
        public bool SendWorkSpaceCreated(string recipientemail, string username, string regcode,string workspaceId)
        {
            try
            {

                string emailContent = "";

                using (WsmContext context = _contextFactory.CreateDbContext())
                {
                    PortalConfiguration portalConfigurations = context.PortalConfiguration.FirstOrDefault();

                    EmailTemplate template = context.EmailTemplates.FirstOrDefault(x => x.TemplateName == "WorkSpaceCreated");

                    DirectoryWorkspace workspace = context.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == workspaceId);


                    // A missing template is created with default HTML and saved, so it exists for
                    // later calls and can be edited afterwards.
                    if (template == null)
                    {
                        EmailTemplate newTemplate = new EmailTemplate() {TemplateName= "WorkSpaceCreated", Paragraph1 = "Hello, this is an automated message sent from the WorkSpace Management Portal", Paragraph2 = "A WorkSpace has been created for ", Paragraph3 = "If you are using a device that does not have the WorkSpaces client already installed, it can be downloaded from https://clients.amazonworkspaces.com/", Paragraph4 = "The registration code for this directory is ", Email = "<p>Hello, this is an automated message sent from the WorkSpace Management Portal</p><p>A WorkSpace has been created for {{username}}</p><p>If are using a device that does not have the WorkSpaces client already installed, it can be download from https://clients.amazonworkspaces.com/</a></p><p>The registration code for this directory is {{registrationCode}}</p><p><br></p>", Subject = "AWS WorkSpace Information",DisableEmail=false };
                        context.EmailTemplates.Add(newTemplate);
                        context.SaveChanges();
                    }
                    // Read again after the optional insert, so both paths continue with the stored
                    // row.
                    template = context.EmailTemplates.FirstOrDefault(x => x.TemplateName == "WorkSpaceCreated");
                    
                    // Replacements run on the tracked entity, but no SaveChanges follows them, so
                    // the stored template keeps its placeholders.
                    template.Email = template.Email.Replace("{{username}}", username);
                    template.Email = template.Email.Replace("{{registrationCode}}", regcode);
                    // {{date}} is the local send date in the current culture's short format.
                    template.Email = template.Email.Replace("{{date}}", DateTime.Now.ToShortDateString());
                    template.Email = template.Email.Replace("{{workspaceId}}", workspaceId);
          
                    if (workspace != null)
                    {
                        template.Email = template.Email.Replace("{{givenName}}", workspace.GivenName);
                        template.Email = template.Email.Replace("{{surname}}", workspace.Surname);

                        // {{hostName}} is filled from the workspace's ComputeTypeName field.
                        template.Email = template.Email.Replace("{{hostName}}", workspace.ComputeTypeName);
                        template.Email = template.Email.Replace("{{ipAddress}}", workspace.IpAddress);
                    }
                    else
                    {
                        template.Email = template.Email.Replace("{{givenName}}", "");
                        template.Email = template.Email.Replace("{{surname}}", "");
                    }
                    emailContent = template.Email;



                    string smtpAddress = portalConfigurations.SMTPServer;
                    // An empty SMTP server skips sending entirely, and the method falls through to
                    // return false.
                    if (!string.IsNullOrEmpty(smtpAddress))
                    {


                        int portNumber = (int)portalConfigurations.SMTPPort;
                        string emailFromAddress = portalConfigurations.SMTPUser;
                        string pwd = portalConfigurations.SMTPPwdDecrypted;

                        using SmtpClient smtp = new SmtpClient(smtpAddress, portNumber);

                        smtp.EnableSsl = portalConfigurations.SMTPTLS;
                        smtp.Credentials = new NetworkCredential(emailFromAddress, pwd);

                        using MailMessage message = new MailMessage(portalConfigurations.FromEmail, recipientemail);
                        message.Subject = template.Subject;
        

                        message.IsBodyHtml = true;

                        string myString = AlternateEmail(recipientemail);
                        if (!string.IsNullOrEmpty(myString))
                        {
                            message.To.Add(myString);
                        }
                        message.Body = "<html><body> " + emailContent + "</body></html>";

                        try
                        {
                            
                            // DisableEmail counts as success: true is returned without anything
                            // being sent.
                            if (!template.DisableEmail)
                            {
                                smtp.Send(message);
                                WriteToFile("WorkSpace Created email sent to  " + recipientemail + " " + DateTime.Now.ToString());
                                return true;
                            }
                            else
                            {
                                return true;
                            }
                            
                        }
                        catch (SmtpException ex)
                        {
                            // SmtpException is caught first so delivery failures get their own log
                            // line; any other exception gets the second handler, and both return
                            // false.
                            WriteToFile("AS10890 WorkSpace Created email failed  " + ex.Message + " " + DateTime.Now.ToString());
                            return false;
                        }
                        catch (Exception ex)
                        {

                            WriteToFile("AS 7811 Error sending Email " + ex.Message + DateTime.Now.ToString());
                            return false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                WriteToFile("AS 7818 Error sending Email " + ex.Message + DateTime.Now.ToString());
                return false;
            }
            return false;

        }



        /// <summary>
        /// Sends the DeleteScheduled template warning that a workspace will be terminated on
        /// deleteDate, seeding a default template if it is missing. Returns true when sent,
        /// simulated or disabled, and false when no SMTP server is configured or anything throws.
        /// </summary>
        public  bool SendDeleteScheduled(string recipientemail,string WorkSpaceId,string deleteDate)
        {
            try
            {

                string emailContent = "";

                using (WsmContext context = _contextFactory.CreateDbContext())
                {
                    // A missing CustomSettings row throws here, and the outer catch returns false.
                    bool autodelesimulate = context.CustomSettings.FirstOrDefault().AutoDeleteSimulate;
                    PortalConfiguration portalConfigurations = context.PortalConfiguration.FirstOrDefault();

                    EmailTemplate template = context.EmailTemplates.FirstOrDefault(x => x.TemplateName == "DeleteScheduled");

                    // The workspace used for names and host details is found by recipient email,
                    // not by WorkSpaceId.
                    DirectoryWorkspace workspace = context.DirectoryWorkspaces.FirstOrDefault(x => x.Email == recipientemail);


                    if (template == null)
                    {
                        EmailTemplate newTemplate = new EmailTemplate() { TemplateName = "DeleteScheduled", Paragraph1 = "Hello, this is an automated message sent from the WorkSpace Management Portal", Paragraph2 = "The WorkSpace ", Paragraph3 = " assigned to your account has been scheduled for Termination.", Paragraph4 = "If you still require access to the WorkSpace please connect to it within the next 7 days or contact the IT Department.", Email = "<p>Hello, this is an automated message sent from the WorkSpace Management Portal</p><p>The WorkSpace {{workspaceId}}&nbsp;&nbsp;assigned to your account has been scheduled for Termination.</p><p>If you still require access to the WorkSpace please logon to your WorkSpace before {{terminationDate}} or contact the IT department</p><p>If you take no action the WorkSpace will be terimated on&nbsp;{{terminationDate}}</p>", Subject = "AWS WorkSpace Termination Scheduled",DisableEmail=false };
                        context.EmailTemplates.Add(newTemplate);
                        context.SaveChanges();
                    }


                    // Read again after the optional insert so both paths use the stored row; as in
                    // the other senders, the replacements below are never saved.
                    template= context.EmailTemplates.FirstOrDefault(x => x.TemplateName == "DeleteScheduled");
                    template.Email = template.Email.Replace("{{workspaceId}}", WorkSpaceId);
                    // deleteDate is inserted exactly as the caller formatted it.
                    template.Email = template.Email.Replace("{{terminationDate}}", deleteDate);
                    

                    if (workspace != null)
                    {
                        template.Email = template.Email.Replace("{{givenName}}", workspace.GivenName);
                        template.Email = template.Email.Replace("{{surname}}", workspace.Surname);
                        template.Email = template.Email.Replace("{{hostName}}", workspace.ComputeTypeName);
                        template.Email = template.Email.Replace("{{ipAddress}}", workspace.IpAddress);
                    }
                    else
                    {
                        template.Email = template.Email.Replace("{{givenName}}", "");
                        template.Email = template.Email.Replace("{{surname}}", "");
                    }

                    emailContent = template.Email;


                    string smtpAddress = portalConfigurations.SMTPServer;
                    if (!string.IsNullOrEmpty(smtpAddress))
                    {


                        int portNumber = (int)portalConfigurations.SMTPPort;
                        string emailFromAddress = portalConfigurations.SMTPUser;
                        string pwd = portalConfigurations.SMTPPwdDecrypted;

                        using SmtpClient smtp = new SmtpClient(smtpAddress, portNumber);

                        smtp.EnableSsl = portalConfigurations.SMTPTLS;
                        smtp.Credentials = new NetworkCredential(emailFromAddress, pwd);

                        using MailMessage message = new MailMessage(portalConfigurations.FromEmail, recipientemail);
                        message.Subject = template.Subject;
                
                        message.IsBodyHtml = true;
                        string myString = AlternateEmail(recipientemail);
                        if (!string.IsNullOrEmpty(myString))
                        {
                            message.To.Add(myString);
                        }
                        message.Body = "<html><body> " + emailContent + "</body></html>";

                        try
                        {
                            if (!template.DisableEmail)
                            {
                                // With AutoDeleteSimulate on, nothing is sent, but the same log
                                // line is written and true is returned, so a simulated run logs
                                // and reports just like a real send.
                                if (!autodelesimulate)
                                {
                                    smtp.Send(message);
                                }
                                WriteToFile("Email sent warning of unused WorkSpace scheduled Termination on " + deleteDate + " " + WorkSpaceId + " " + DateTime.Now.ToString());
                                return true;
                            }
                            else
                            {
                                return true;
                            }
                            
                        }
                        catch (Exception ex)
                        {

                            WriteToFile("AS 7904 Error sending Email " + ex.Message + DateTime.Now.ToString());
                            return false;
                        }
                    }

                    

                    // Reached only when no SMTP server is configured.
                    return false;
                }

            }
            catch (Exception ex)
            {
                WriteToFile("AS 7904 Error sending Email " + ex.Message + DateTime.Now.ToString());
                return false;
            }
            
        }

      

        /// <summary>
        /// Shorter audit writer for background work: EventBy and EventName are both fixed to
        /// Service, severity is Information, and every exception is swallowed.
        /// </summary>
        public void AddAudit(string message, string workSpace, string userName)
        {
            try
            {
                using (WsmContext context = _contextFactory.CreateDbContext())
                {

                 


                    WsmLog auditLog = new WsmLog()
                    {
                        LogDateTime = DateTime.Now
                        , User = userName
                        ,EventBy="Service"
                        ,EventName="Service"
                        ,LogSource = LogSource.System
                        , Message = message
                        , ActionRequired = false
                        , WorkSpace = workSpace
                        ,Severity=LoggingSeverity.Information
                    };



                    context.WsmLogs.Add(auditLog);
                    context.SaveChanges();
                }

            }
            catch
            { }
        }

        public void UpdateEmail(string userName, string email, string givenName, string surname)
        {
            try
            {
                using (WsmContext context = _contextFactory.CreateDbContext())
                {
                    DirectoryWorkspace directoryWorkspace = context.DirectoryWorkspaces.FirstOrDefault(x => x.Username == userName);
                    if (directoryWorkspace != null)
                    {
                        directoryWorkspace.Email = email;
                        if (!string.IsNullOrEmpty(givenName))
                        {
                            directoryWorkspace.GivenName = givenName;
                        }
                        if (!string.IsNullOrEmpty(surname))
                        {
                            directoryWorkspace.Surname = surname;
                        }
                        context.SaveChanges();
                    }
                }

            }
            catch { }
        }

        /// <summary>
        /// Reads the expiry that the directory computes itself, which avoids working it out from
        /// domain policy. Returns null when the attribute is absent, 0 or the never-expires maximum.
        /// </summary>
        public DateTime? GetPasswordExpirationDate(DirectoryEntry entry)
        {
        
                // msDS-UserPasswordExpiryTimeComputed is a constructed attribute that the
                // directory returns only when asked for by name, so it is loaded explicitly before
                // being read.
                entry.RefreshCache(new string[] { "msDS-UserPasswordExpiryTimeComputed" });
                if (entry.Properties.Contains("msDS-UserPasswordExpiryTimeComputed"))
                {
                    // The value is a Windows file time, and FromFileTime converts it to local
                    // time, which fits the comparisons with DateTime.Now in CheckPasswords.
                    long value = (long)entry.Properties["msDS-UserPasswordExpiryTimeComputed"].Value;
                    // value will equal 0 if user cannot change password, or 9223372036854775807 if user never expires
                    if (value != 0 && value != long.MaxValue)
                        return DateTime.FromFileTime(value);
                }
            return null;

 
        }

        /// <summary>
        /// Collects every WorkSpaces directory across all stored accounts and regions, making one
        /// client per account-region pair. Master accounts use assumed-role credentials, and the
        /// other accounts use the process's default credential chain. Errors are logged and the
        /// directories gathered so far are returned.
        /// </summary>
        public async Task<List<Amazon.WorkSpaces.Model.WorkspaceDirectory>> GetDirectories()
        {
            List<Amazon.WorkSpaces.Model.WorkspaceDirectory> directories = new List<Amazon.WorkSpaces.Model.WorkspaceDirectory>();
            try
            {


                // Regions come from GetAwsRegions, which seeds the defaults into an empty table,
                // so a fresh install queries eleven regions per account. Example: 3 accounts give
                // 33 clients, each paging through its directories.
                List<string> regions = await GetAwsRegions();
                List<AWSAccount> accounts = await GetAccounts();
                foreach (AWSAccount account in accounts)
                {
                    
                    foreach (string region in regions)
                    {
                        // The SDK applies standard retry mode with up to 5 retries to each
                        // request; the MaxRetries and Jitter backoff in this class is not
                        // involved.
                        var clientConfig = new Amazon.WorkSpaces.AmazonWorkSpacesConfig()
                        {
                            RetryMode = Amazon.Runtime.RequestRetryMode.Standard,
                            MaxErrorRetry = 5,
                            RegionEndpoint = RegionEndpoint.GetBySystemName(region)
                        };
                        var client = new Amazon.WorkSpaces.AmazonWorkSpacesClient(clientConfig);
                        // For MasterAccount entries the default-credential client is disposed and
                        // replaced by one built from AssumeRole's credentials for the account's
                        // stored role.
                        if(account.MasterAccount)
                        {
                             client.Dispose();

                             client = new AmazonWorkSpacesClient(await AssumeRole(account.AccountId, account.RoleToAssum), clientConfig);
                        }


                        try
                        {
                            Amazon.WorkSpaces.Model.DescribeWorkspaceDirectoriesRequest directoryRequest = new Amazon.WorkSpaces.Model.DescribeWorkspaceDirectoriesRequest();


                            // The paginator follows the NextToken across pages, and Directories
                            // yields each directory from every page, so this loop collects all of
                            // them.
                            var paginatorForDirectories = client.Paginators.DescribeWorkspaceDirectories(directoryRequest);
                            await foreach (var response in paginatorForDirectories.Directories)
                            {
                                directories.Add(response);
                            }
                        }
                        catch(Exception ex)
                        {
                            // A failure for one account and region is logged and that pair is
                            // skipped, so the result can be partial without any sign to the caller
                            // beyond the log.
                            _loggingService.CreateLog(ex.Message, "AmazonWorkspaceService", "GetDirectories", LoggingSeverity.Critical, ex, LogSource.System);

                        }
                        finally
                        {
                            // The client is disposed whether listing succeeded or failed.
                            client.Dispose();
                        }
                    }


                }

                return directories;
            }
            catch (Exception ex)
            {
                // Failures outside the per-region handler, such as loading regions or accounts or
                // creating a client, are logged here, and the directories collected so far are
                // returned.
                _loggingService.CreateLog(ex.Message, "AmazonWorkspaceService", "GetDirectories", LoggingSeverity.Critical, ex, LogSource.System);


                return directories;
            }


        }
    }
}
