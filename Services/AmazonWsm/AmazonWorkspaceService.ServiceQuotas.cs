/*
 * Checks WorkSpaces through the AWS API, emails a user when a WorkSpace is created, and gathers
 * WorkSpaces service quotas per account and region into ServiceQuota rows. Each method either
 * opens its own WsmContext from _contextFactory or uses the one passed in. It gets AWS clients for
 * the account and region, assuming a role when the account is not flagged as master.
 * GetWorkspaceLimits drives the quota path: for every stored account and region it builds a client
 * with GetServiceQuotasClient, fetches each configured quota and hands it to UpdateQuota, which
 * fills pairs of properties by reflection. Errors are logged through
 * _amazonCoreService.WriteToFile and turned into false, "NotKnown", zeros or an empty list rather
 * than rethrown.
 */
using Amazon;
using Amazon.DirectoryService;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.KeyManagementService;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.ServiceQuotas;
using Amazon.ServiceQuotas.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Newtonsoft.Json;
using PreMailer.Net;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using Services;
using Directory = Models.Directory;
using ServiceQuota = Models.ServiceQuota;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        #region Workspace Operations

        /// <summary>
        /// Returns true only when a DirectoryWorkspace row exists for the directory and username
        /// and AWS returns at least one WorkSpace for its stored WorkSpId. A missing row or any
        /// database or AWS error yields false.
        /// </summary>
        private async Task<bool> GetWorkSpaceExists(string directoryId, string username)
        {
            try
            {
                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    DirectoryWorkspace? workSpace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x =>
                            x.DirectoryId == directoryId && x.Username == username);
                    if (workSpace == null)
                    {
                        return false;
                    }
                    // The directory row supplies the account and region used to build the
                    // WorkSpaces client. If no row matches, the dereference below throws and the
                    // outer catch returns false.
                    Directory? directory = db.Directories.FirstOrDefault(x => x.DirectoryId == directoryId);
                    AmazonWorkSpacesClient client = await GetWorkSpaceClient(directory.AccountId, directory.DirectoryRegion);
                    DescribeWorkspacesRequest request = new DescribeWorkspacesRequest() { WorkspaceIds = new List<string> { workSpace.WorkSpId } };
                    try
                    {
                        return (await client.DescribeWorkspacesAsync(request)).Workspaces.Any();
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Treats a WorkSpace as ready only in the STOPPED or AVAILABLE state. Any other state
        /// yields false. So does a response with no WorkSpace, where the null dereference lands in
        /// the catch, and so does an API error.
        /// </summary>
        private async Task<bool> GetWorkSpaceReady(string id, string account, string region)
        {
            bool ready = false;
            AmazonWorkSpacesClient client = await GetWorkSpaceClient(account, region);
            List<string> workspaceIdList = new List<string> { id };
            DescribeWorkspacesRequest request = new DescribeWorkspacesRequest() { WorkspaceIds = workspaceIdList };
            try
            {
                Workspace workSpace = (await client.DescribeWorkspacesAsync(request)).Workspaces.FirstOrDefault();
                if (workSpace.State == WorkspaceState.STOPPED || workSpace.State == WorkspaceState.AVAILABLE)
                {
                    ready = true;
                }
                return ready;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the status of the WorkSpace instances.
        /// </summary>
        /// <param name="id">The identifier of the WorkSpace.</param>
        /// <param name="account">The account the WorkSpace is located in.</param>
        /// <param name="region">The Region that the WorkSpace is on.</param>
        /// <returns>
        /// The state of the WorkSpace as a string, or "NotKnown" if it could not be determined.
        /// </returns>
        private async Task<string> GetWorkSpaceStatus(string id, string account, string region)
        {
            AmazonWorkSpacesClient client = await GetWorkSpaceClient(account, region);
            List<string> workspaceIdList = new List<string> { id };
            DescribeWorkspacesRequest request = new DescribeWorkspacesRequest() { WorkspaceIds = workspaceIdList };
            try
            {
                // Retries only throttling errors, recognised by "Rate exceeded" in the message,
                // for up to MaxRetries attempts. Each wait comes from GetSleep for the attempt
                // number, account and region. Any other error is logged and returns at once.
                int Retries = 1;
                while (Retries <= MaxRetries)
                {
                    try
                    {
                        // State converts to its string form, e.g. "AVAILABLE". If no WorkSpace
                        // comes back, the dereference throws an error that is not a rate error, so
                        // it is logged and "NotKnown" is returned.
                        return (await client.DescribeWorkspacesAsync(request)).Workspaces.FirstOrDefault().State;
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("Rate exceeded"))
                        {
                            Thread.Sleep(_amazonCoreService.GetSleep(Retries,account,region));
                            Retries += 1;
                        }
                        else
                        {
                            _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 7129 " + ex.Message + " " + DateTime.Now.ToString());
                            return "NotKnown";
                        }
                       
                    }

                }
            }
            catch { return "NotKnown"; }
            // Reached when every attempt was throttled, e.g. with MaxRetries 3 after three "Rate
            // exceeded" errors in a row.
            return "NotKnown";
        }

        /// <summary>
        /// Fills the WorkSpaceCreated template and mails it. Returns true when the mail is sent or
        /// the template has DisableEmail set. Returns false when SMTPServer is empty, when sending
        /// fails, or when any lookup throws.
        /// </summary>
        private bool SendWorkSpaceCreated(string recipientemail, string username, string regcode, string workspaceId)
        {
            try
            {
                string content = "";
                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    PortalConfiguration? configuration = db.PortalConfiguration.FirstOrDefault();
                    EmailTemplate? template =
                        db.EmailTemplates.FirstOrDefault(x => x.TemplateName == "WorkSpaceCreated");
                    DirectoryWorkspace? workspace =
                        db.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == workspaceId);
                    Directory? directory = db.Directories.FirstOrDefault(x => x.DirectoryCode == regcode);

                    // Seeds the default template in the database when none exists, so this call
                    // and later ones read the same stored row.
                    if (template == null)
                    {
                        template = new EmailTemplate
                        {
                            TemplateName = "WorkSpaceCreated",
                            Paragraph1 = "Hello, this is an automated message sent from the WorkSpace Management Portal",
                            Paragraph2 = "A WorkSpace has been created for ",
                            Paragraph3 =
                                "If you are using a device that does not have the WorkSpaces client already installed, it can be downloaded from https://clients.amazonworkspaces.com/",
                            Paragraph4 = "The registration code for this directory is ",
                            Email =
                                "<p>Hello, this is an automated message sent from the WorkSpace Management Portal</p><p>A WorkSpace has been created for {{username}}</p><p>If are using a device that does not have the WorkSpaces client already installed, it can be download from https://clients.amazonworkspaces.com/</a></p><p>The registration code for this directory is {{registrationCode}}</p><p><br></p>",
                            Subject = "AWS WorkSpace Information",
                            DisableEmail = false
                        };
                        db.EmailTemplates.Add(template);
                        db.SaveChanges();
                    }

                    // Re-reads the template after seeding so both paths continue with a tracked
                    // row. The placeholder replacements below change that entity in memory only,
                    // since no SaveChanges follows them.
                    template = db.EmailTemplates.FirstOrDefault(x => x.TemplateName == "WorkSpaceCreated");
                    template.Email = template.Email.Replace("{{username}}", username);
                    // The directory is looked up by DirectoryCode equal to regcode. Its
                    // ConnectionAlias, when set, takes priority over regcode for
                    // {{registrationCode}}.
                    if (directory != null && !String.IsNullOrEmpty(directory.ConnectionAlias))
                    {
                        template.Email = template.Email.Replace("{{registrationCode}}", directory.ConnectionAlias);
                    }
                    else
                    {
                        template.Email = template.Email.Replace("{{registrationCode}}", regcode);
                    }

                    template.Email = template.Email.Replace("{{date}}", DateTime.Now.ToShortDateString());
                    template.Email = template.Email.Replace("{{workspaceId}}", workspaceId);
                    // Without a matching workspace row, the name placeholders become empty
                    // strings, while {{hostName}} and {{ipAddress}} stay in the text unchanged.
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

                    content = template.Email;
                    // If no PortalConfiguration row exists, this dereference throws and the outer
                    // catch logs and returns false. An empty SMTPServer skips sending altogether.
                    string smtpServer = configuration.SMTPServer;
                    if (!string.IsNullOrEmpty(smtpServer))
                    {
                        int smtpPort = (int)configuration.SMTPPort;
                        string smtpLogin = configuration.SMTPUser;
                        string smtpPassword = configuration.SMTPPwdDecrypted;
                        using SmtpClient? smtpClient = new SmtpClient(smtpServer, smtpPort)
                        {
                            EnableSsl = configuration.SMTPTLS,
                            Credentials = new NetworkCredential(smtpLogin, smtpPassword)
                        };
                        using MailMessage mailMessage = new MailMessage(configuration.FromEmail, recipientemail)
                        {
                            Subject = template.Subject,
                            IsBodyHtml = true
                        };
                        // AlternateEmail may supply a second address for the recipient. When it is
                        // non-empty, the same message goes to both addresses.
                        string alertemail = _amazonCoreService.AlternateEmail(recipientemail);
                        if (!String.IsNullOrEmpty(alertemail))
                        {
                            mailMessage.To.Add(alertemail);
                        }
                        mailMessage.Body = "<html><body>" + content + "</body></html>";
                        try
                        {
                            // A disabled template still counts as success, so callers get true
                            // without any mail being sent.
                            if (!template.DisableEmail)
                            {
                                smtpClient.Send(mailMessage);
                                _amazonCoreService.WriteToFile("WorkSpace Created email sent to  " + recipientemail + " " + DateTime.Now.ToString());
                                return true;
                            }
                            else
                            {
                                return true;
                            }
                        }
                        catch (SmtpException smtpe)
                        {
                            _amazonCoreService.WriteToFile("AS10890 WorkSpace Created email failed  " + smtpe.Message + " " + DateTime.Now.ToString());
                            return false;
                        }
                        catch (Exception e)
                        {
                            _amazonCoreService.WriteToFile("AS 7811 Error sending Email " + e.Message + DateTime.Now.ToString());
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _amazonCoreService.WriteToFile("AS 7818 Error sending Email " + e.Message + DateTime.Now.ToString());
                return false;
            }
            // Reached only when SMTPServer is empty, since every other path returns earlier.
            return false;
        }

        #endregion

        #region ServiceQuotas

        /// <summary>
        /// Creates a Service Quotas client for the region with the SDK's standard retry mode and up
        /// to five retries. The first client uses the default credentials. For accounts not flagged
        /// MasterAccount, it is replaced by one using credentials from assuming the account's
        /// RoleToAssum.
        /// </summary>
        private async Task<AmazonServiceQuotasClient> GetServiceQuotasClient(WsmContext db, string account, string region)
        {
            AmazonServiceQuotasConfig clientConfig = new AmazonServiceQuotasConfig
            {
                MaxErrorRetry = 5,
                RegionEndpoint = RegionEndpoint.GetBySystemName(region),
                RetryMode = RequestRetryMode.Standard
            };

            AmazonServiceQuotasClient client = new AmazonServiceQuotasClient(clientConfig);
            try
            {
                bool master = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account).MasterAccount;
                if (!master)
                {
                    AWSAccount awsaccount = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
                    SessionAWSCredentials sc = await _amazonCoreService.AssumeRole(awsaccount.AccountId, awsaccount.RoleToAssum);
                    client = new AmazonServiceQuotasClient(sc, clientConfig);
                }

            }
            catch (Exception e)
            {
                // Any failure here, including an account id with no AWSAccounts row, is only
                // logged. The default-credential client is still returned, so later calls run
                // under the default identity.
                _amazonCoreService.WriteToFile("AS1282 Getting Service Quota client for account " + account + " " + e.Message + " " +
                                               DateTime.Now.ToString());
            }

            return client;    


        }

        /// <summary>
        /// Writes two integer properties of accountRegionQuotas by reflection. The
        /// computeTypeNameWs property receives the quota value, and the computeTypeNameWsFree
        /// property receives a percentage derived from it. Both names must match ServiceQuota
        /// property names exactly.
        /// </summary>
        private void UpdateQuota(WsmContext db, ServiceQuota accountRegionQuotas, GetServiceQuotaResponse quotaResponse,
            string accountId, string region,
            Func<DirectoryWorkspace, bool> workspaceCondition,
            string computeTypeName, string computeTypeNameWs, string computeTypeNameWsFree)
        {
            try
            {
                // A null response or null value stores 0, and a fractional quota is truncated by
                // the int cast.
                accountRegionQuotas.GetType().GetProperty(computeTypeNameWs ?? "")!.SetValue(accountRegionQuotas, (int)(quotaResponse?.Quota?.Value ?? 0));

                if (quotaResponse != null && quotaResponse.Quota?.Value > 0)
                {
                    // workspaceCondition is a delegate, not an expression, so this Count uses the
                    // in-memory overload and evaluates the predicate over the DirectoryWorkspaces
                    // rows loaded from the database.
                    var workspacesCount = db.DirectoryWorkspaces.Count(workspaceCondition);
                    // Worked example: a quota of 200 with 50 matching workspaces gives 100/200*50
                    // = 25, stored as 25. A quota of 3 with 1 workspace gives 33.33, which
                    // Math.Ceiling stores as 34.
                    var quota = 100/quotaResponse.Quota.Value*workspacesCount;
                    accountRegionQuotas.GetType().GetProperty(computeTypeNameWsFree ?? "")!
                        .SetValue(accountRegionQuotas, (int)Math.Ceiling(quota));
                }
                else
                {
                    // A zero or missing quota skips the division, stores 0 and writes a log entry.
                    accountRegionQuotas.GetType().GetProperty(computeTypeNameWsFree ?? "")!.SetValue(accountRegionQuotas, 0);
                    _amazonCoreService.WriteToFile($"AS1382 Service Quotas ({computeTypeName}) for account: {accountId} in region: {region} Error: Service quota is either zero or null. {DateTime.Now}");
                }
            }
            catch (Exception exGetSetQuota)
            {
                // On any failure both properties are reset to 0, so the row does not keep a value
                // from an earlier run.
                accountRegionQuotas.GetType().GetProperty(computeTypeNameWs ?? "")!.SetValue(accountRegionQuotas, 0);
                accountRegionQuotas.GetType().GetProperty(computeTypeNameWsFree ?? "")!.SetValue(accountRegionQuotas, 0);

                _amazonCoreService.WriteToFile($"AS1399 Error Getting Service Quotas ({computeTypeName}) for account: {accountId} in region: {region} Error {exGetSetQuota.Message}. {DateTime.Now}");
            }
        }

        /// <summary>
        /// Refreshes the quota figures and returns the ServiceQuota rows for every stored account
        /// and region pair, ordered by account and then region.
        /// </summary>
        public async Task<List<ServiceQuota>> GetWorkspaceLimits()
        {
            try
            {
                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    var accounts = await db.AWSAccounts.ToListAsync();
                    var regions = await db.Regions.ToListAsync();

                    foreach (var account in accounts)
                    {
                        foreach (var region in regions)
                        {
                            // Creates and saves a row for a pair seen for the first time, so the
                            // reflection writes below always have a tracked entity to update.
                            var accountRegionQuota = await db.ServiceQuotas.FirstOrDefaultAsync(x =>
                                x.Account == account.AccountId && x.Region == region.SystemName);

                            if (accountRegionQuota == null)
                            {
                                accountRegionQuota = new ServiceQuota
                                {
                                    Account = account.AccountId,
                                    Region = region.SystemName
                                };

                                await db.ServiceQuotas.AddAsync(accountRegionQuota);
                                await db.SaveChangesAsync();
                            }

                            var client = await GetServiceQuotasClient(db, account.AccountId, region.SystemName);

                            var serviceQuotasRequest = new ListServiceQuotasRequest
                            {
                                ServiceCode = "workspaces"
                            };

                            // This call sits outside the per-quota try. A failure here for any
                            // pair ends the whole run in the outer catch with an empty list.
                            ListServiceQuotasResponse? listServiceQuotasResponse = await client.ListServiceQuotasAsync(serviceQuotasRequest);

                            // Keeps quotas whose name contains "WorkSpaces". Each one is then
                            // matched by exact name against the configurations below.
                            List<Amazon.ServiceQuotas.Model.ServiceQuota> workspaceQuotas = listServiceQuotasResponse.Quotas.Where(x => x.QuotaName.Contains("WorkSpaces")).ToList();

                            // Each configuration ties an AWS quota name to the pair of
                            // ServiceQuota properties it fills. It also holds the predicate that
                            // counts the matching workspaces in this account and region. The
                            // Standby entry counts SecondaryWorkSpace rows rather than a compute
                            // type.
                            var quotaConfigurations = new List<QuotaConfiguration>
            {
                new QuotaConfiguration { QuotaName = "WorkSpaces", ComputeTypeName = "Standard", ComputeTypeNameWs = "StandardWs", ComputeTypeNameWsFree = "StandardWsFree", WorkspaceCondition = x => x.Account == account.AccountId && x.Region == region.SystemName && (x.ComputeTypeName == "VALUE" || x.ComputeTypeName == "STANDARD" || x.ComputeTypeName == "PERFORMANCE"  || x.ComputeTypeName == "POWER" || x.ComputeTypeName == "POWERPRO") },
                new QuotaConfiguration { QuotaName = "Graphics.g4dn WorkSpaces", ComputeTypeName = "Graphic", ComputeTypeNameWs = "GraphicsWs", ComputeTypeNameWsFree = "GraphicsWsFree", WorkspaceCondition = x => x.Account == account.AccountId && x.Region == region.SystemName && x.ComputeTypeName == "GRAPHICS" },
                new QuotaConfiguration { QuotaName = "GraphicsPro.g4dn WorkSpaces", ComputeTypeName = "GraphicsPro", ComputeTypeNameWs = "GraphicsProWs", ComputeTypeNameWsFree = "GraphicsWsProFree", WorkspaceCondition = x => x.Account == account.AccountId && x.Region == region.SystemName && x.ComputeTypeName == "GRAPHICSPRO" },
                new QuotaConfiguration { QuotaName = "Standby WorkSpaces", ComputeTypeName = "Standby", ComputeTypeNameWs = "StandbyWs", ComputeTypeNameWsFree = "StandbyWsFree", WorkspaceCondition = x => x.Account == account.AccountId && x.Region == region.SystemName && x.SecondaryWorkSpace }
            };

                            foreach (var quotaConfig in quotaConfigurations)
                            {
                                try
                                {
                                    var quota = workspaceQuotas.FirstOrDefault(x => x.QuotaName == quotaConfig.QuotaName);

                                    // A quota absent from the listing, or one without a code,
                                    // zeroes its pair and skips the GetServiceQuota call.
                                    if (String.IsNullOrEmpty(quota?.QuotaCode))
                                    {
                                        accountRegionQuota.GetType().GetProperty(quotaConfig.ComputeTypeNameWs ?? "")!
                                            .SetValue(accountRegionQuota, 0);
                                        accountRegionQuota.GetType().GetProperty(quotaConfig.ComputeTypeNameWsFree ?? "")!
                                            .SetValue(accountRegionQuota, 0);
                                        continue;
                                    }

                                    var sqRequest = new GetServiceQuotaRequest
                                    {
                                        ServiceCode = "workspaces",
                                        QuotaCode = quota.QuotaCode
                                    };
                                    var sqResponse = await client.GetServiceQuotaAsync(sqRequest);
                                    UpdateQuota(db, accountRegionQuota, sqResponse, account.AccountId, region.SystemName,
                                        quotaConfig.WorkspaceCondition, quotaConfig.ComputeTypeName, quotaConfig.ComputeTypeNameWs, quotaConfig.ComputeTypeNameWsFree);
                                }
                                catch (Exception exGetQuota)
                                {
                                    // A failure for one compute type zeroes its pair and is logged
                                    // to both the file and the logging service, while the
                                    // remaining configurations still run.
                                    accountRegionQuota.GetType().GetProperty(quotaConfig.ComputeTypeNameWs ?? "")!
                                        .SetValue(accountRegionQuota, 0);
                                    accountRegionQuota.GetType().GetProperty(quotaConfig.ComputeTypeNameWsFree ?? "")!
                                        .SetValue(accountRegionQuota, 0);

                                    _amazonCoreService.WriteToFile($"AS1478 Service Quotas ({quotaConfig.ComputeTypeName}) for account: {account.AccountId} in region: {region.SystemName} Error: {exGetQuota.Message} {DateTime.Now}");
                                    _loggingService.CreateLog($"Error getting quotas for {account.AccountId}/{region.SystemName} ({quotaConfig.ComputeTypeName}): {exGetQuota.Message}",
                                        nameof(AmazonWorkspaceService), nameof(GetWorkspaceLimits),
                                        LoggingSeverity.Error, exGetQuota);
                                }
                            }

                            // Saves once per account and region, after all four configurations
                            // have updated the tracked row.
                            db.SaveChanges();
                        }
                    }
                    // Reads back every ServiceQuota row in the table, not only those touched by
                    // the loops above.
                    return await db.ServiceQuotas.OrderBy(x => x.Account).ThenBy(x => x.Region).ToListAsync();
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile($"AS1474 Unable to fetch service quotas. Error: {ex.Message}. {DateTime.Now}");
                _loggingService.CreateLog($"Error getting quotas: {ex.Message}", nameof(AmazonWorkspaceService), nameof(GetWorkspaceLimits), LoggingSeverity.Error, ex);
                // Any unhandled error returns an empty list, but rows already saved for earlier
                // pairs stay in the database.
                return new List<ServiceQuota>();
            }
        }

        #endregion
    }
}
