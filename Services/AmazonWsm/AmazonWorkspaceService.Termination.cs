/*
 * Terminates an Amazon WorkSpaces desktop and removes what is tied to it, and separately checks
 * that CloudWatch usage data for a desktop can be read. TerminateWorkspace uses one database
 * context to read the portal configuration, custom settings and the desktop row. When enabled, it
 * first terminates a linked standby desktop and cleans that one up. It then terminates the desktop
 * itself, and on an OK reply it updates auto-provision group membership, deletes the Active
 * Directory computer object and removes the row. Each time the Active Directory context used for
 * computer deletion is swapped, it goes through ReplaceContext so the old one is disposed.
 * TestConnection chains the CloudWatch, WorkSpace and cost-optimizer calls and reports only
 * whether they all finished without throwing.
 */
using Amazon.CloudWatch.Model;
using Amazon.CloudWatch;
using Amazon.EC2;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpaces;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Models;
using Newtonsoft.Json;
using PreMailer.Net;
using System.Collections.Immutable;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Amazon.Runtime.SharedInterfaces;
using Amazon.Runtime;
using System.Diagnostics;
using Amazon.WorkSpacesWeb;
using Amazon.WorkSpacesWeb.Model;

using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Internal;
using Microsoft.Extensions.Options;
using Hangfire.Server;
using Hangfire;
using System.Security.Principal;
using System.Net;
using DocumentFormat.OpenXml.InkML;


namespace Services.AmazonWsm
{
    /// <summary>
    /// This class performs all the tasks against AWS
    /// This class is Dependancy Injected
    /// Amazon WorkSpace Manager
    /// </summary>
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        /// <summary>
        /// Terminates a desktop, and first its linked standby desktop when enabled, then clears
        /// directory objects and database rows. It returns "OK" on success, the HTTP status name
        /// when AWS does not answer OK, an error text if AWS reports a failed request, deleting
        /// the computer object fails or removing the row fails,
        /// "WorkSpace Not Found" when the id has no row or termination throws, and "Bad Request"
        /// when setup fails.
        /// </summary>
        public async Task<string> TerminateWorkspace(int id, string username)
        {
            // This outer try catches anything the inner handlers do not, such as failures while
            // reading settings or the desktop row, and turns it into "Bad Request". Exceptions
            // thrown while terminating the desktop are caught further in and end as "WorkSpace Not
            // Found" instead.
            try
            {
                using WsmContext db = _contextFactory.CreateDbContext();
                // get flag for terminate secondary
                PortalConfiguration configuration = await db.PortalConfiguration.FirstOrDefaultAsync();
                CustomSettings customSettings = await db.CustomSettings.FirstOrDefaultAsync();
                // FindAsync looks the row up by primary key; when it returns null, the method
                // skips straight to "WorkSpace Not Found".
                DirectoryWorkspace? workSpace = await db.DirectoryWorkspaces.FindAsync(id);
                if (workSpace != null)
                {
                    // First terminate custom - if activated
                    if (customSettings.TerminateStandby && !string.IsNullOrEmpty(workSpace.SecondaryWorkSpId) && !workSpace.SecondaryWorkSpace)
                    {
                        // First fetch the linked secondary worksspace
                        DirectoryWorkspace? secondaryWs = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == workSpace.SecondaryWorkSpId && x.SecondaryWorkSpace == true);
                        // If the linked standby has no row, the standby step is skipped quietly
                        // and only the main desktop is terminated.
                        if (secondaryWs != null)
                        {
                            // Any failure from here to the end of the standby step is caught below
                            // and only recorded. Termination of the main desktop then goes ahead
                            // regardless.
                            try
                            {
                                AmazonWorkSpacesClient newClient = await GetWorkSpaceClient(secondaryWs.Account, secondaryWs.Region);
                                List<TerminateRequest> terminateRequests = new() { new TerminateRequest() { WorkspaceId = secondaryWs.WorkSpId } };
                                TerminateWorkspacesRequest terminateRequest = new() { TerminateWorkspaceRequests = terminateRequests };
                                TerminateWorkspacesResponse standbyResponse = await newClient.TerminateWorkspacesAsync(terminateRequest);
                                // Either a non-OK status or at least one failed request counts as
                                // failure. For example, one failed request ends the standby step
                                // with a message that includes that request's error text.
                                if (standbyResponse.HttpStatusCode != HttpStatusCode.OK || standbyResponse.FailedRequests?.Count > 0)
                                {
                                    throw new Exception("Standby WorkSpace not terminated " + secondaryWs.WorkSpId + " " + standbyResponse.FailedRequests?.FirstOrDefault()?.ErrorMessage);
                                }
                                // This reassigns the parameter itself, so the "System" default
                                // also applies to the audit entries written later for the main
                                // desktop.
                                if (string.IsNullOrEmpty(username))
                                {
                                    username = "System";
                                }

                                _amazonCoreService.AddAudit("AS7089 Terminate Secondary WorkSpace by " + username, secondaryWs.WorkSpId, secondaryWs.Username, username, "System Process", false, (int)LoggingSeverity.Error);
                                _amazonCoreService.WriteToFile("AS7089 Terminate Secondary WorkSpace by " + username + " " + secondaryWs.Username + " " + secondaryWs.WorkSpId + " " + DateTime.Now.ToString());

                                // delete the computer object 

                                try
                                {
                                    // DisableDeleteComputerObject lets the portal skip directory
                                    // clean-up entirely while still removing the database row
                                    // below.
                                    if (!configuration.DisableDeleteComputerObject)
                                    {
                                        // is AD Integrated
                                        string computerOu = "";
                                        // Computer deletion is attempted only for AWS accounts
                                        // flagged as AD integrated, and the account row is matched
                                        // by the desktop's account id.
                                        if ((await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == secondaryWs.Account)).ADIntegrated)
                                        {
                                    // Per-directory credentials are looked up by the desktop's
                                    // directory id. In forest mode, these credentials are what
                                    // bind to the domain.
                                    DirectoryAccount? directoryAccount = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == secondaryWs.DirectoryId);

                                            // A missing credentials row is only written to the log
                                            // and the audit, and the steps below still run; any
                                            // exception they raise lands in the catch that writes
                                            // AS7166.
                                            if (directoryAccount == null)
                                            {

                                        _amazonCoreService.WriteToFile("AS7106 Delete Computer Error AS5283 no account details " + secondaryWs.DirectoryId + " " + DateTime.Now.ToString());

                                        _amazonCoreService.AddAudit("AS7106 Delete Computer Error no account details", secondaryWs.DirectoryId, secondaryWs.ComputerName);

                                    }
                                    else if (string.IsNullOrEmpty(computerOu))
                                    {
                                        computerOu = directoryAccount.DefaultOu;

                                    }

                                    // The context is created up front so the finally block always
                                    // has one to dispose. Each branch below swaps it through
                                    // ReplaceContext, so every context that was replaced is
                                    // released.
                                    PrincipalContext principalContext = new(ContextType.Domain, "");
                                    try
                                    {

                                        // In forest mode, the binding uses the directory account's
                                        // domain and credentials. Otherwise it uses the
                                        // portal-wide FQDN and AD user from the configuration.
                                        if (configuration.Forest)
                                        {
                                            principalContext = ReplaceContext(principalContext, new(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted));
                                            // If validation fails, the name is retried with
                                            // everything up to the last backslash removed. For
                                            // example, "CORP\svc-ws" becomes "svc-ws", while a
                                            // name with no backslash is retried unchanged. A
                                            // second failure is only audited, and the lookup below
                                            // still uses that context.
                                            if (!principalContext.ValidateCredentials(directoryAccount.Account, directoryAccount.PasswordDecrypted))
                                            {
                                                // try just samaccount
                                                string samAccountName = directoryAccount.Account.Split('\\').Last();
                                                principalContext = ReplaceContext(principalContext, new(ContextType.Domain, directoryAccount.Domain, samAccountName, directoryAccount.PasswordDecrypted));
                                                if (!principalContext.ValidateCredentials(samAccountName, directoryAccount.PasswordDecrypted))
                                                {
                                                    _amazonCoreService.AddAudit("User not validated to delete computer object " + samAccountName, samAccountName, directoryAccount.Account);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            principalContext = ReplaceContext(principalContext, new(ContextType.Domain, configuration.FQDN, configuration.ADUser, configuration.ADPwdDecrypted));
                                            if (!principalContext.ValidateCredentials(configuration.ADUser, configuration.ADPwdDecrypted))
                                            {
                                                // try just samaccount
                                                string samAccountName = configuration.ADUser.Split('\\').Last();
                                                principalContext = ReplaceContext(principalContext, new(ContextType.Domain, configuration.FQDN, samAccountName, configuration.ADPwdDecrypted));
                                                if (!principalContext.ValidateCredentials(samAccountName, configuration.ADPwdDecrypted))
                                                {
                                                    _amazonCoreService.AddAudit("User not validated to delete computer object " + samAccountName, samAccountName, configuration.ADUser);
                                                    _amazonCoreService.WriteToFile("AS7144 User not validated to delete computer object  " + secondaryWs.DirectoryId + " " + DateTime.Now.ToString());
                                                }
                                            }
                                        }

                                        // The computer is found by the desktop's stored computer
                                        // name. A null result is treated as "not found" and
                                        // audited, not raised as an error.
                                        ComputerPrincipal? computer = ComputerPrincipal.FindByIdentity(principalContext, secondaryWs.ComputerName);
                                        if (computer != null)
                                        {
                                            // The object is deleted from the directory before the
                                            // principal is disposed. The audit then records the
                                            // user name of the context that did the deleting.
                                            computer.Delete();
                                            computer.Dispose();
                                            _amazonCoreService.AddAudit("Delete Computer OK", principalContext.UserName, secondaryWs.ComputerName);
                                            _amazonCoreService.WriteToFile("AS71559 Computer Object Deleted " + secondaryWs.ComputerName);
                                        }
                                        else
                                        {
                                            _amazonCoreService.AddAudit("Computer Not Found", principalContext.UserName, secondaryWs.ComputerName);
                                            _amazonCoreService.WriteToFile("AS7161 Computer Object Not Found " + secondaryWs.ComputerName);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Errors raised while binding, finding or deleting are
                                        // logged together with the computer name, and the finally
                                        // block still disposes the context.
                                        _amazonCoreService.WriteToFile("AS7166 Error Deleting Computer Object " + secondaryWs.ComputerName + " " + ex.Message);
                                        _amazonCoreService.AddAudit("AS7187 Delete Computer Error", principalContext.UserName, secondaryWs.ComputerName);

                                    }
                                    finally
                                    {
                                        principalContext.Dispose();
                                    }

                                            }

                                    }
                                }
                                catch (Exception ex)
                                {
                                    // This catch covers failures before a context exists, such as
                                    // the AWS account lookup. For the standby, the failure is only
                                    // logged and the step carries on to row removal.
                                    _amazonCoreService.WriteToFile("AS7174 Error Deleting Computer Object " + secondaryWs.ComputerName + " " + ex.Message);
                                    _amazonCoreService.AddAudit("AS7174 Delete Computer Error", "", secondaryWs.ComputerName);
                                }

                                // delete secondary ws


                                // Audit deletion

                                try
                                {
                                    // The deletion is reported, then the standby row is removed
                                    // and saved at once. Any failure in these three calls is
                                    // swallowed, so it never stops the main desktop's termination.
                                    _reportService.LogDeletion(secondaryWs.WorkSpId, secondaryWs.Username);
                                    db.DirectoryWorkspaces.Remove(secondaryWs);
                                    await db.SaveChangesAsync();
                                }
                                catch
                                {
                                    // Do nothing
                                }

                            }
                            catch (Exception ex)
                            {
                                // The standby failure is recorded through the shared error
                                // handler, and control then falls through to terminating the main
                                // desktop.
                                await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "TerminateWorkspace", LoggingSeverity.Error, ex, "System");
                            }




                        }

                    }

                    // now terminate actaul workspace

                    try
                    {
                        // The client is built for the account and region of the desktop's own row,
                        // which may differ from the standby's.
                        AmazonWorkSpacesClient newClient = await GetWorkSpaceClient(workSpace.Account, workSpace.Region);
                        List<TerminateRequest> terminateRequests = new() { new TerminateRequest() { WorkspaceId = workSpace.WorkSpId } };
                        TerminateWorkspacesRequest terminateRequest = new() { TerminateWorkspaceRequests = terminateRequests };
                        TerminateWorkspacesResponse terminateResponse = await newClient.TerminateWorkspacesAsync(terminateRequest);
                        // Failed requests are checked before the status code, and an error text is
                        // returned at once. In that case no directory or database clean-up happens
                        // and the row is kept.
                        if (terminateResponse.FailedRequests?.Count > 0)
                        {
                            return "Error Terminating WorkSpace " + workSpace.WorkSpId + " " + terminateResponse.FailedRequests[0].ErrorMessage;
                        }
                        if (string.IsNullOrEmpty(username))
                        {
                            username = "System";
                        }

                        // Only an OK status leads on to clean-up. Any other status is returned by
                        // name further down, for example HttpStatusCode.BadRequest returns
                        // "BadRequest".
                        if (terminateResponse.HttpStatusCode == HttpStatusCode.OK)
                        {
                            // just in case this is secondary -  need to clear secondary binding on primary otherwise can't terminate it
                            if (workSpace.SecondaryWorkSpace)
                            {
                               // When the desktop being terminated is a standby, the row that
                               // links to it has its link cleared and saved straight away, before
                               // any of the later steps can fail.
                               DirectoryWorkspace? ctx = db.DirectoryWorkspaces.Where(x => x.SecondaryWorkSpId == workSpace.WorkSpId).FirstOrDefault();
                                if (ctx != null) 
                                { 
                                    ctx.SecondaryWorkSpId = null; 
                                    await db.SaveChangesAsync(); 
                                }

                            }
                            
                            _amazonCoreService.AddAudit("AS 6087 Terminate WorkSpace by " + username, workSpace.WorkSpId, workSpace.Username, username, "System Process", false, (int)LoggingSeverity.Error);
                            _amazonCoreService.WriteToFile("AS 6087 Terminate WorkSpace by " + username + " " + workSpace.Username + " " + workSpace.WorkSpId + " " + DateTime.Now.ToString());
                            try
                            {
                                // Group clean-up applies only when auto provisioning is on and the
                                // row records the profile it was provisioned from.
                                if (configuration.AutoProvision == true)
                                {
                                    if (workSpace.ApProfileId != null)
                                    {
                                        DirectoryAccount? da = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == workSpace.DirectoryId);
                                        AutoProvision apProfile = await db.AutoProvision.FindAsync(workSpace.ApProfileId.Value);
                                        string username1 = workSpace.Username.Substring(workSpace.Username.LastIndexOf("\\") + 1);
                                        try
                                        {
                                            // This binding uses the directory's NetBios name and
                                            // account credentials, and the using block disposes it
                                            // after the group change.
                                            using (PrincipalContext pcontext = new PrincipalContext(ContextType.Domain, da.NetBios, da.Account, da.PasswordDecrypted))
                                            {
                                                UserPrincipal user = UserPrincipal.FindByIdentity(pcontext, username1);
                                                GroupPrincipal group = GroupPrincipal.FindByIdentity(pcontext, apProfile.GroupName);
                                                // The user is removed from the profile's group by
                                                // SamAccountName, and the change reaches the
                                                // directory only when group.Save runs.
                                                group.Members.Remove(pcontext, IdentityType.SamAccountName, user.SamAccountName);
                                                group.Save();
                                            }
                                            _amazonCoreService.WriteToFile("AS6579 The terminated WorkSpace was Auto Provisioned and has now been removed from the group   " + apProfile.GroupName + " " + DateTime.Now.ToString());
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failure here is only logged, and the step goes on
                                            // to the EIM removal below.
                                            _amazonCoreService.WriteToFile("AS6583 System could not remove Auto Previsioned Workspace user from Group and could be re provisioned   " + workSpace.Username + " error " + ex.Message + " " + DateTime.Now.ToString());
                                        }
                                        // lastly remove from EIM group

                                        try
                                        {

                                            // EIM removal is attempted only when the custom
                                            // settings hold a non-empty EIM secret, which is read
                                            // again here from the context.
                                            if (!string.IsNullOrEmpty(db.CustomSettings.FirstOrDefault().EIMSecret))
                                            {
                                                // The group name is cut after its last backslash,
                                                // the same way as the user name, before being passed
                                                // to RemoveFromEIMGroup.
                                                string group1 = apProfile.GroupName.Substring(apProfile.GroupName.LastIndexOf("\\") + 1);
                                                _amazonCoreService.WriteToFile("AS70071 Request EIM Group removal " + username1 + " group name " + group1 + " " + DateTime.Now.ToString());
                                                await RemoveFromEIMGroup(username1,group1);

                                            }
                                        }
                                        catch
                                        {
                                            // The catch has no exception variable, so only the
                                            // trimmed group name is logged.
                                            _amazonCoreService.WriteToFile("AS7010 Error Removing from EIM group  " + apProfile.GroupName.Substring(apProfile.GroupName.LastIndexOf("\\") + 1) + " " + DateTime.Now.ToString());
                                        }

                                        
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                // This catch covers failures in the profile and directory lookups
                                // that sit outside the inner handlers.
                                _amazonCoreService.WriteToFile("AS6589 System could not remove Auto Previsioned Workspace user from Group and could be re provisioned   " + workSpace.Username + " error " + ex.Message + " " + DateTime.Now.ToString());
                            }

                            // delete the computer object 

                            try
                            {
                                // From here, computer deletion follows the same steps as the
                                // standby block above, using the main desktop's account, directory
                                // and computer name.
                                if (!configuration.DisableDeleteComputerObject)
                                {
                                    // is AD Integrated
                                    string computerOu = "";
                                    if ((await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == workSpace.Account)).ADIntegrated)
                                    {
                                    DirectoryAccount? directoryAccount = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == workSpace.DirectoryId);

                                        if (directoryAccount == null)
                                        {

                                        _amazonCoreService.WriteToFile("Delete Computer Error AS5283 no account details " + workSpace.DirectoryId + " " + DateTime.Now.ToString());

                                        _amazonCoreService.AddAudit("Delete Computer Error no account details", workSpace.DirectoryId, workSpace.ComputerName);

                                    }
                                    else if (string.IsNullOrEmpty(computerOu))
                                    {
                                        computerOu = directoryAccount.DefaultOu;

                                    }

                                    PrincipalContext principalContext = new(ContextType.Domain, "");
                                    try
                                    {

                                        if (configuration.Forest)
                                        {
                                            principalContext = ReplaceContext(principalContext, new(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted));
                                            if (!principalContext.ValidateCredentials(directoryAccount.Account, directoryAccount.PasswordDecrypted))
                                            {
                                                // try just samaccount
                                                string samAccountName = directoryAccount.Account.Split('\\').Last();
                                                principalContext = ReplaceContext(principalContext, new(ContextType.Domain, directoryAccount.Domain, samAccountName, directoryAccount.PasswordDecrypted));
                                                if (!principalContext.ValidateCredentials(samAccountName, directoryAccount.PasswordDecrypted))
                                                {
                                                    _amazonCoreService.AddAudit("User not validated to delete computer object " + samAccountName, samAccountName, directoryAccount.Account);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            principalContext = ReplaceContext(principalContext, new(ContextType.Domain, configuration.FQDN, configuration.ADUser, configuration.ADPwdDecrypted));
                                            if (!principalContext.ValidateCredentials(configuration.ADUser, configuration.ADPwdDecrypted))
                                            {
                                                // try just samaccount
                                                string samAccountName = configuration.ADUser.Split('\\').Last();
                                                principalContext = ReplaceContext(principalContext, new(ContextType.Domain, configuration.FQDN, samAccountName, configuration.ADPwdDecrypted));
                                                if (!principalContext.ValidateCredentials(samAccountName, configuration.ADPwdDecrypted))
                                                {
                                                    _amazonCoreService.AddAudit("User not validated to delete computer object " + samAccountName, samAccountName, configuration.ADUser);
                                                    _amazonCoreService.WriteToFile("AS5849 User not validated to delete computer object  " + workSpace.DirectoryId + " " + DateTime.Now.ToString());
                                                }
                                            }
                                        }
                                        ComputerPrincipal? computer = ComputerPrincipal.FindByIdentity(principalContext, workSpace.ComputerName);
                                        if (computer != null)
                                        {
                                            computer.Delete();
                                            computer.Dispose();
                                            _amazonCoreService.AddAudit("Delete Computer OK", principalContext.UserName, workSpace.ComputerName);
                                            _amazonCoreService.WriteToFile("AS6649 Computer Object Deleted " + workSpace.ComputerName);
                                        }
                                        else
                                        {
                                            _amazonCoreService.AddAudit("Computer Not Found", principalContext.UserName, workSpace.ComputerName);
                                            _amazonCoreService.WriteToFile("AS5333 Computer Object Not Found " + workSpace.ComputerName);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _amazonCoreService.WriteToFile("AS5338 Error Deleting Computer Object " + workSpace.ComputerName + " " + ex.Message);
                                        _amazonCoreService.AddAudit("AS6664 Delete Computer Error", principalContext.UserName, workSpace.ComputerName);

                                    }
                                    finally
                                    {
                                        principalContext.Dispose();
                                    }

                                            }

                                }

                            }
                            catch (Exception ex)
                            {
                                _amazonCoreService.WriteToFile("AS6671 Error Deleting Computer Object " + workSpace.ComputerName + " " + ex.Message);
                                _amazonCoreService.AddAudit("AS 6672Delete Computer Error", "", workSpace.ComputerName);
                                // Unlike the standby path, a failure here returns an error text at
                                // once. The deletion report and row removal below are skipped, so
                                // the row stays even though AWS has already accepted the
                                // termination.
                                return "Error Deleting Computer Object " + workSpace.ComputerName + " " + ex.Message;
                            }
                            try
                            {
                                // The deletion is reported before any database change. Because of
                                // that, it has already been logged even if saving fails later.
                                _reportService.LogDeletion(workSpace.WorkSpId, workSpace.Username);

                                // if workspace is attached to a primary then remove link to secondary
                                DirectoryWorkspace? primaryWs = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == workSpace.SecondaryWorkSpId && workSpace.SecondaryWorkSpace == false);
                                if(primaryWs != null ) 
                                {
                                    primaryWs.SecondaryWorkSpId = null;
                                }

                                // finally delete it
                                db.DirectoryWorkspaces.Remove(workSpace);
                                // One save commits both the cleared link and the row removal.
                                await db.SaveChangesAsync();
                                // If the try above throws, the catch logs it and returns an error
                                // text instead of "OK".
                                return "OK";
                            }
                            catch (Exception ex)
                            {
                                // A failure to report the deletion, clear the link or save is
                                // logged and returned as text, so callers never see "OK" in that
                                // case.
                                _amazonCoreService.WriteToFile("Error removing WorkSpace row " + workSpace.WorkSpId + " " + ex.Message + " " + DateTime.Now.ToString());
                                return "Error Removing WorkSpace " + workSpace.WorkSpId + " " + ex.Message;
                            }
                        }
                        // This is reached only when no requests failed but the status was not OK,
                        // and it returns the status name.
                        return terminateResponse.HttpStatusCode.ToString();
                    }
                    catch (Exception ex)
                    {
                        // After an exception from the client or the termination call is logged and
                        // recorded, control falls to "WorkSpace Not Found" below.
                        _amazonCoreService.WriteToFile("AS5896 error terminating workspace " + ex.Message + " " + DateTime.Now.ToString());
                        await _amazonCoreService.AddErrorHandling(ex.Message, "AmazonWorkspaceService", "TerminateWorkspace", LoggingSeverity.Error, ex, "System");
                    }
                }
                // Both a missing row and an exception during termination end here, so the text
                // alone does not tell the two apart.
                return "WorkSpace Not Found";
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AS5915 Error Terminating WorkSpace " + id.ToString() + " " + ex.Message + " " + DateTime.Now.ToString());
                return "Bad Request";
            }
        }

        /// <summary>
        /// C# evaluates arguments first, so the next context is fully built before the previous one
        /// is disposed. If building it throws, the old context is still assigned and the caller's
        /// finally block disposes it.
        /// </summary>
        private static PrincipalContext ReplaceContext(PrincipalContext previous, PrincipalContext next)
        {
            previous.Dispose();
            return next;
        }

        /// <summary>
        /// Returns true only if every call below finishes without throwing. The session data it
        /// produces is not kept or returned.
        /// </summary>
        public async Task<bool> TestConnection(string account, string region, string workspace)
        {
            try
            {
                // The window runs from local midnight today to 23:59:59 today, so checking at
                // 14:00 covers 00:00:00 to 23:59:59 of the same date.
                DateTime starttime = DateTime.Today.Date + new TimeSpan(0, 0, 0);
                DateTime endtime = DateTime.Today.Date + new TimeSpan(23, 59, 59);
                using AmazonCloudWatchClient cloudWatchClient = await _amazonCloudWatchService.GetCloudWatchClient(account, region);
                // The desktop is fetched only for its running mode and auto-stop timeout, which
                // GetUserSessions needs.
                var currentStatus = await GetWorkSpace(account, region, workspace);
                // Today's "UserConnected" datapoints are read first, and the session step turns
                // them into session datapoints.
                List<Datapoint> usageDatapoints = await _amazonCostOptimizerService.GetDataPoints(cloudWatchClient, starttime, endtime, workspace, "UserConnected");
                List<Datapoint> sessions = _amazonCostOptimizerService.GetSessionDataPoints(cloudWatchClient, usageDatapoints);
                
                // The result is ignored. The call matters only for whether it throws, which is
                // what the method reports.
                _amazonCostOptimizerService.GetUserSessions(cloudWatchClient, sessions, workspace, currentStatus.WorkspaceProperties.RunningMode, currentStatus.WorkspaceProperties.RunningModeAutoStopTimeoutInMinutes);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in the chain is logged with its message and reported as false, so
                // the caller does not learn which call failed.
                _amazonCoreService.WriteToFile("SS1442 Error testing connection " +  ex.Message + " " + DateTime.Now.ToString());
                return false;

            }

        }


    }
}
