/*
 * Sends password-expiry reminder emails to directory users whose passwords fall inside a
 * configured warning window. It reads settings, license state and directory credentials from a
 * database context created for each call. After loading the workspace rows for one account and the
 * settings, it takes one of three paths. When non-workspace reminders are on, it scans every user
 * in each known domain. Otherwise it looks up only workspace users, either in a single domain with
 * the portal's own credentials or per directory with stored directory accounts. All paths apply
 * the same window test, log instead of sending under a simulate flag, and log failures per user,
 * per domain and per method so one bad entry does not stop the rest.
 */
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Text.Json;
using Amazon;
using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Amazon.CostExplorer;
using Amazon.CostExplorer.Model;
using Amazon.DirectoryService;
using Amazon.DirectoryService.Model;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime.SharedInterfaces;
using Amazon.SecurityToken.Model;
using Amazon.ServiceQuotas;
using Amazon.ServiceQuotas.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpacesWeb;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Requests;
using Task = System.Threading.Tasks.Task;

namespace Services.AmazonWsm
{



    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {


        /// <summary>
        /// Returns false only when the portal license is flagged invalid; every other outcome,
        /// including exceptions caught at the bottom, returns true. The account argument filters
        /// which workspace rows drive the two workspace-based paths. The non-workspace path ignores
        /// it and scans whole domains.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> CheckPasswords(string account = null)
        {
            try
            {
                // The context is disposed when the method returns, and every query and the
                // settings insert below share it.
                using var _context = _contextFactory.CreateDbContext();
                // Rows whose Account equals the argument. They supply the usernames for the
                // single-domain path and the directory/account pairs for the multi-domain path.
                List<DirectoryWorkspace> accounts = await _context.DirectoryWorkspaces.Where(x => x.Account == account).ToListAsync();
                var customSettings =  await _context.CustomSettings.FirstOrDefaultAsync();
                // Seeds a settings row on first run so later reads of PasswordExpiryDays and the
                // simulate flag have values: a seven-day window with real sending on. It is saved
                // at once, so later runs read it from the database instead of creating another.
                if (customSettings == null)
                {
                    customSettings = new CustomSettings();
                    customSettings.PasswordExpiryDays = 7;
                    customSettings.AutoDeleteSimulate = false;
                    customSettings.PasswordExpirySimulate = false;
                    _context.CustomSettings.Add(customSettings);
                    await _context.SaveChangesAsync();
                }

                // Anonymous types compare by value, so Distinct leaves one entry per unique
                // DirectoryId and Account pair. The multi-domain path then binds once per pair
                // rather than once per workspace.
                var multiADAccounts = accounts.Select(x => new
                {
                    x.DirectoryId,
                    x.Account
                }).Distinct().ToList();
                var portalConfig =  await _context.PortalConfiguration.FirstOrDefaultAsync();
                // An invalid license stops everything before any directory is contacted or any
                // email is sent.
                if (!portalConfig.isValid)
                {
                    _amazonCoreService.WriteToFile("AS 7434 License Not Valid " + DateTime.Now);
                    return false;
                }


                // Taken only when emails are enabled and reminders for users without workspaces
                // are switched on. If either is off, control falls to the workspace-based paths
                // below.
                if (portalConfig.PEmails && customSettings.NonWorkSpacePasswordReminder)
                {
                    //Check users not in Workspaces
                    var domains =  await _context.DirectoryAccounts.Select(x => new
                    {
                        Domain = x.Domain
                    }).Distinct().ToListAsync();
                    // One pass per distinct domain name; the whole domain is enumerated, not just
                    // users who have workspaces.
                    foreach (var d in domains)
                    {
                        try
                        {
                            // When several directory accounts share a domain, the first one
                            // returned supplies the bind credentials.
                            DirectoryAccount directoryAccount =  await _context.DirectoryAccounts.FirstOrDefaultAsync(x =>
                                x.Domain == d.Domain);


                            using PrincipalContext ctx2 = new PrincipalContext(ContextType.Domain, directoryAccount.Domain,
                                directoryAccount.Account, directoryAccount.PasswordDecrypted);
                            using PrincipalSearcher searchPrinciple2 = new PrincipalSearcher(new UserPrincipal(ctx2));
                            using PrincipalSearchResult<Principal> results2 = searchPrinciple2.FindAll();

                            // Each principal is disposed in the finally below, including when a
                            // check ends early with continue.
                            foreach (UserPrincipal up in results2)
                            {
                                // Any per-user failure, for example a null expiry date on Value,
                                // is logged and the user is skipped.
                                try
                                {
                                    // Users whose password never expires, or who have no directory
                                    // email address, skip the window test without any log line.
                                    var passwordNotreq = up.PasswordNeverExpires;
                                    var lastSet = up.LastPasswordSet;
                                    var underlyingObject = (DirectoryEntry)up.GetUnderlyingObject();
                                    // The core service derives the expiry from the underlying
                                    // directory entry. A null result fails at Value below and is
                                    // handled by the per-user catch.
                                    DateTime? passwordExpiry = _amazonCoreService.GetPasswordExpirationDate(underlyingObject);
                                    if (passwordNotreq == false && portalConfig.PEmails &&
                                        !string.IsNullOrEmpty(up.EmailAddress))
                                    {
                                        // Start of the warning window: expiry minus
                                        // PasswordExpiryDays, truncated to midnight. With a
                                        // seven-day window and a password expiring in five days at
                                        // 15:00, the window opened two days ago at 00:00, so the
                                        // user is emailed. If it expires in ten days, the window
                                        // opens in three days and the user is skipped.
                                        var expiryDate = passwordExpiry.Value
                                            .AddDays(-customSettings.PasswordExpiryDays.Value).Date;
                                        // Already-expired passwords are logged and skipped, so
                                        // reminders go only to passwords that still have time
                                        // left.
                                        if (passwordExpiry <= DateTime.Now)
                                        {
                                            _amazonCoreService.WriteToFile("AS 10130 Check Password Allready Expired " +
                                                    up.SamAccountName + " " + DateTime.Now);
                                            continue;
                                        }

                                        // Nothing here records that a reminder was sent, so a user
                                        // inside the window is emailed again on each run until the
                                        // password changes or expires.
                                        if (DateTime.Now < expiryDate)
                                        {
                                            _amazonCoreService.WriteToFile("AS 10135 Password doesnt expire till " +
                                                    passwordExpiry + " " + DateTime.Now);
                                            continue;
                                        }

                                        // In simulate mode every check still runs, and the user
                                        // who would have been emailed is logged instead.
                                        if (customSettings.PasswordExpirySimulate == false)
                                        {
                                            // A non-empty alternate address for the user becomes
                                            // an extra recipient; otherwise AdditionalEmails stays
                                            // null.
                                            string alternate = _amazonCoreService.AlternateEmail(up.EmailAddress, _context);
                                            var additionalEmails = string.IsNullOrEmpty(alternate)
                                                ? null
                                                : new List<string> { alternate };
                                            TemplatedCommunicationRequest tc = new TemplatedCommunicationRequest
                                            {
                                                TemplateName = "PasswordExpiry",
                                                ToAddress = up.EmailAddress,
                                                AdditionalEmails = additionalEmails,
                                            };
                                            // The template receives the expiry in the server's
                                            // short date format.
                                            tc.TemplateValues = new Dictionary<string, string>
                                            {
                                                { "passwordExpiryDate", passwordExpiry.Value.ToShortDateString() }
                                            };
                                            if (portalConfig.PEmails)
                                            {
                                                // In this path overrides are keyed by the
                                                // DirectoryAccount's domain. Without a matching row
                                                // the stock PasswordExpiry template text is used.
                                                var customPassword = await _context.CustomPasswords.FirstOrDefaultAsync(x=>x.Domain == d.Domain);
                                                if (customPassword != null)
                                                {
                                                    tc.SubjectOverride = customPassword.Subject;
                                                    tc.ContentOverride = customPassword.EmailText;
                                                }
                                            }
                                            // Awaited one user at a time, so sends within a domain
                                            // run in sequence.
                                            await _communicationService.SendTemplatedCommunication(tc);
                                            _amazonCoreService.WriteToFile("AS 10142 Password Expiry email sent to  " +
                                                    up.EmailAddress + " expires on " + passwordExpiry + " " +
                                                    DateTime.Now);
                                            tc = null;
                                        }
                                        else
                                        {
                                            _amazonCoreService.WriteToFile(
                                                "AS 10148 Simulate Password Expiry email not sent to  " +
                                                up.EmailAddress + " expires on " + passwordExpiry + " " +
                                                DateTime.Now);
                                        }
                                    }

                                    passwordExpiry = null;
                                }
                                catch (Exception ex)
                                {
                                    // Logged with the account name, and the loop moves on to the
                                    // next user.
                                    _amazonCoreService.WriteToFile("Check Password Error " + up.SamAccountName + " " +
                                                                   ex.Message + " " + DateTime.Now);
                                }
                                finally
                                {
                                    up.Dispose();
                                }
                            }
                        }
                        catch
                        {
                            // The bare catch covers the credential lookup, binding and searching.
                            // Any failure for a domain is logged as a connection failure, and the
                            // next domain is tried.
                            _amazonCoreService.WriteToFile("AS 10224 Cannot connect to domain " + d.Domain + " " +
                                                           DateTime.Now);
                        }
                    }
                }
                else
                {
                    //Forests
                    if (portalConfig.Forest == false && portalConfig.PEmails)
                    {
                        // Single-domain path, taken when Forest is false. Every workspace user is
                        // looked up in the one domain named by the portal's FQDN, using the
                        // portal's AD credentials.
                        try
                        {
                            PrincipalContext ctx =
                                new PrincipalContext(ContextType.Domain, portalConfig.FQDN, portalConfig.ADUser, portalConfig.ADPwdDecrypted);
                            // Holding the context in a second variable keeps disposal at the end
                            // of this try block, even though ctx is later set to null.
                            using var ctxDispose = ctx;
                            _amazonCoreService.WriteToFile("AS 7655 Start Password Check Single Domain " + DateTime.Now);
                            

                            // Only workspace rows for the requested account are checked here, not
                            // every user in the domain.
                            foreach (var item in accounts)
                            {
                                try
                                {
                                    var username = item.Username.Substring(item.Username.LastIndexOf("\\") + 1);
                                    var domain = item.Username.Substring(0, item.Username.IndexOf("\\"));
                                    // Looks up by sAMAccountName in the bound domain; a null
                                    // result means no such user, and the row is skipped silently.
                                    var up = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, username);

                                    if (up != null)
                                    {
                                        var passwordNotreq = up.PasswordNeverExpires;
                                        var lastSet = up.LastPasswordSet;
                                        var underlyingObject = (DirectoryEntry)up.GetUnderlyingObject();
                                        DateTime? passwordExpiry = _amazonCoreService.GetPasswordExpirationDate(underlyingObject);
                                        // The directory's current email, given name and surname go
                                        // to UpdateEmail for every found user, before and
                                        // regardless of the expiry checks.
                                        _amazonCoreService.UpdateEmail(item.Username,up.EmailAddress,up.GivenName,up.Surname);
                                        // In this path the window start is computed before the
                                        // never-expires check. A null expiry therefore throws here
                                        // for any user, including ones whose password never
                                        // expires, and the catch below logs it.
                                        var expiryDate = passwordExpiry.Value
                                            .AddDays(-customSettings.PasswordExpiryDays.Value).Date;
                                        if (passwordNotreq == false && portalConfig.PEmails &&
                                            !string.IsNullOrEmpty(up.EmailAddress))
                                        {
                                            if (passwordExpiry <= DateTime.Now)
                                            {
                                                _amazonCoreService.WriteToFile(
                                                    "AS 7680 Check Password Allready Expired " + up.SamAccountName + " " +
                                                    DateTime.Now);
                                                continue;
                                            }

                                            if (DateTime.Now < expiryDate)
                                            {
                                                _amazonCoreService.WriteToFile(
                                                    "AS 7826 Password doesnt expiry till " + passwordExpiry + " " +
                                                    DateTime.Now);
                                                continue;
                                            }

                                            // Same simulate switch as the other paths; the window
                                            // test has already passed at this point.
                                            if (customSettings.PasswordExpirySimulate == false)
                                            {
                                                string alternate = _amazonCoreService.AlternateEmail(up.EmailAddress, _context);
                                                var additionalEmails = string.IsNullOrEmpty(alternate)
                                                    ? null
                                                    : new List<string> { alternate };
                                                TemplatedCommunicationRequest tc = new TemplatedCommunicationRequest
                                                {
                                                    TemplateName = "PasswordExpiry",
                                                    ToAddress = up.EmailAddress,
                                                    AdditionalEmails = additionalEmails,
                                                };
                                                tc.TemplateValues = new Dictionary<string, string>
                                                {
                                                    { "passwordExpiryDate", passwordExpiry.Value.ToShortDateString() }
                                                };
                                                if (portalConfig.PEmails)
                                                {
                                                    // Here the override is matched on the prefix parsed
                                                    // from the workspace username, not on the portal
                                                    // FQDN.
                                                    var customPassword = await _context.CustomPasswords.FirstOrDefaultAsync(x=>x.Domain == domain);
                                                    if (customPassword != null)
                                                    {
                                                        tc.SubjectOverride = customPassword.Subject;
                                                        tc.ContentOverride = customPassword.EmailText;
                                                    }
                                                }

                                                // This path writes no success line to the log after
                                                // a send.
                                                await _communicationService.SendTemplatedCommunication(tc);
                                                tc = null;
                                            }
                                            else
                                            {
                                                // The simulate log uses the Email stored on the
                                                // workspace row rather than the directory's address.
                                                _amazonCoreService.WriteToFile(
                                                    "AS 7699 Simulate Password Expiry email Not sent to  " +
                                                    item.Email + " expires on " + passwordExpiry + " " +
                                                    DateTime.Now);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one workspace row is logged, and the loop
                                    // continues with the next row.
                                    _amazonCoreService.WriteToFile("Check Password Error 7453 " + ex.Message +
                                                      DateTime.Now);
                                }
                            }

                            // Clearing ctx does not affect disposal, because ctxDispose still
                            // holds the context.
                            ctx = null;
                        }
                        catch (Exception ex)
                        {
                            // Reached when binding or setup fails, which ends the single-domain
                            // path with no workspace users checked.
                            _amazonCoreService.WriteToFile("Check Password Error 7457 " + ex.Message + DateTime.Now);
                        }
                    }
                    else
                    {
                        // Multi-domain path, taken when Forest is true. It still requires emails
                        // to be enabled, so with PEmails off the method sends nothing and returns
                        // true.
                        if (portalConfig.PEmails)
                        {
                            _amazonCoreService.WriteToFile("AS 7655 Start Password Check Multi Domain " + account + " " +
                                                           DateTime.Now);
                            foreach (var d in multiADAccounts)
                            {
                                // Pairs whose AWS account is not AD integrated are skipped, so no
                                // directory bind is attempted for them.
                                var awsAccount = _context.AWSAccounts.FirstOrDefault(x => x.AccountId == d.Account);
                                if (awsAccount.ADIntegrated == false)
                                {
                                    continue;
                                }
                                try
                                {
                                    // The stored directory account whose DirectoryId matches the
                                    // pair supplies the domain and credentials for this bind.
                                    DirectoryAccount directoryAccount = _context.DirectoryAccounts.FirstOrDefault(x =>
                                        x.DirectoryId == d.DirectoryId);
                                    PrincipalContext ctx = new PrincipalContext(ContextType.Domain,
                                        directoryAccount.Domain, directoryAccount.Account,
                                        directoryAccount.PasswordDecrypted);
                                    using var ctxDispose = ctx;
                                    // Keeps only the loaded rows for this exact pair, so each
                                    // workspace user is checked against the directory that owns
                                    // it.
                                    var accountsForDomains = accounts.Where(x => x.Account == d.Account && x.DirectoryId == d.DirectoryId)
                                        .Select(x => new
                                        {
                                            
                                            Username = x.Username,
                                            DirectoryWorkspaceId = x.DirectoryWorkspaceId
                                        }).ToList();

                                    foreach (var ud in accountsForDomains)
                                    {
                                        try
                                        {
                                            var username = ud.Username.Substring(ud.Username.LastIndexOf("\\") + 1);
                                            var domain = ud.Username.Substring(0, ud.Username.IndexOf("\\"));
                                            var up = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, username);

                                            if (up != null)
                                            {
                                                var passwordNotreq = up.PasswordNeverExpires;
                                                var lastSet = up.LastPasswordSet;
                                                var underlyingObject = (DirectoryEntry)up.GetUnderlyingObject();
                                                DateTime? passwordExpiry = _amazonCoreService.GetPasswordExpirationDate(underlyingObject);
                                                _amazonCoreService.UpdateEmail(ud.Username,up.EmailAddress,up.GivenName,up.Surname);
                                                if (passwordNotreq == false &&
                                                    portalConfig.PEmails &&
                                                    !string.IsNullOrEmpty(up.EmailAddress))
                                                {
                                                    // Here the window start is computed after the
                                                    // never-expires check, as in the non-workspace path.
                                                    // Never-expiring users therefore do not reach Value.
                                                    var expiryDate = passwordExpiry.Value
                                                        .AddDays(-customSettings.PasswordExpiryDays.Value).Date;
                                                    if (passwordExpiry <= DateTime.Now)
                                                    {
                                                        _amazonCoreService.WriteToFile(
                                                            "AS 7680 Check Password Allready Expired " +
                                                            up.SamAccountName + " " + DateTime.Now);
                                                        continue;
                                                    }

                                                    if (DateTime.Now < expiryDate)
                                                    {
                                                        _amazonCoreService.WriteToFile(
                                                            "AS 7883 Password doesnt expiry till " + passwordExpiry + " " +
                                                            DateTime.Now);
                                                        continue;
                                                    }

                                                    if (customSettings.PasswordExpirySimulate == false)
                                                    {
                                                        string alternate = _amazonCoreService.AlternateEmail(up.EmailAddress, _context);
                                                        var additionalEmails = string.IsNullOrEmpty(alternate)
                                                            ? null
                                                            : new List<string> { alternate };
                                                        TemplatedCommunicationRequest tc = new TemplatedCommunicationRequest
                                                        {
                                                            TemplateName = "PasswordExpiry",
                                                            ToAddress = up.EmailAddress,
                                                            AdditionalEmails = additionalEmails,
                                                        };
                                                        tc.TemplateValues = new Dictionary<string, string>
                                                        {
                                                            {
                                                                "passwordExpiryDate",
                                                                passwordExpiry.Value.ToShortDateString()
                                                            }
                                                        };

                                                        if (portalConfig.PEmails)
                                                        {
                                                            // The override is matched on the domain prefix taken
                                                            // from the workspace username.
                                                            var customPassword = await _context.CustomPasswords.FirstOrDefaultAsync(x=>x.Domain == domain);
                                                            if (customPassword != null)
                                                            {
                                                                tc.SubjectOverride = customPassword.Subject;
                                                                tc.ContentOverride = customPassword.EmailText;
                                                            }
                                                        }

                                                        await _communicationService.SendTemplatedCommunication(
                                                            tc);
                                                        // Unlike the single-domain path, a successful send
                                                        // is logged with the address and expiry.
                                                        _amazonCoreService.WriteToFile(
                                                            "AS 7699 Password Expiry email sent to  " +
                                                            up.EmailAddress + " expires on " + passwordExpiry + " " +
                                                            DateTime.Now);
                                                        tc = null;
                                                    }
                                                    else
                                                    {
                                                        _amazonCoreService.WriteToFile(
                                                            "AS 7699 Simulate Password Expiry email not sent to  " +
                                                            up.EmailAddress + " expires on " + passwordExpiry + " " +
                                                            DateTime.Now);
                                                    }
                                                }

                                                passwordExpiry = null;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure on one workspace user is logged, and the
                                            // remaining users for this directory are still
                                            // checked.
                                            _amazonCoreService.WriteToFile("Check Password Error 7498 " + ex.Message +
                                                              DateTime.Now);
                                        }
                                    }

                                    // As in the single-domain path, ctxDispose still disposes the
                                    // context when this block ends.
                                    ctx = null;
                                }
                                catch (Exception ex)
                                {
                                    // A failure for one directory pair, such as a missing
                                    // directory account or a failed bind, is logged with its
                                    // DirectoryId. The next pair is then tried.
                                    _amazonCoreService.WriteToFile("Check Password Error 7502 " + d.DirectoryId + " " +
                                                      ex.Message + DateTime.Now);
                                }
                            }
                        }

                    }
                }

                
            }
            catch (Exception ex)
            {
                // Catches anything outside the inner handlers and records it through
                // AddErrorHandling. Examples are a missing portal configuration row, a failed
                // settings save, or a missing AWS account row at the skip check, which ends the
                // remaining pairs. Control then falls through to return true.
                await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "CheckPasswords", LoggingSeverity.Error, ex, "System");
            }

            // The result does not tell callers whether any email was sent or any error was logged.
            return true;
        }
        
        
    }
}
