/*
 * Reboots, rebuilds and restores Amazon WorkSpaces through the WorkSpaces API, records the results
 * in the database and the audit trail, and removes a user from an EIM group through two HTTP
 * calls: a token request, then a removal request. Each workspace operation opens its own
 * WsmContext from the context factory and disposes it before returning. The reboot methods repeat
 * the API call in a loop bounded by MaxRetries, waiting GetSleep between attempts.
 * Single-workspace reboot also uses Hangfire to delete and re-create its own scheduled jobs when
 * the workspace is stopped, starting or stopping. Most failures come back as returned strings or
 * log entries; GetEIMSecret rethrows.
 */
using Amazon;
using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Amazon.DirectoryService;
using Amazon.WorkSpaces;
using Amazon.AppStream;
using ClosedXML.Excel;
using Hangfire;
using Hangfire.Common;
using Hangfire.Storage;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using System.DirectoryServices;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Amazon.WorkSpacesWeb;
using Amazon.WorkSpaces.Model;
using Amazon.KeyManagementService;
using Amazon.SecurityToken;
using Amazon.DirectoryService.Model;
using PreMailer.Net;
using Utilities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Models.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Amazon.SecretsManager;
using Microsoft.Data.SqlClient;
using Tag = Amazon.WorkSpaces.Model.Tag;
using System.DirectoryServices.Protocols;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        #region Workspace Operations

        /// <summary>
        /// Sends every requested workspace in one RebootWorkspaces call and returns the call's HTTP
        /// status name, such as "OK". Each workspace the API did not list in FailedRequests gets
        /// its LastReboot set to local time. If every attempt throws, the method returns the
        /// maximum-retries message. An exception outside the retry loop becomes a returned string
        /// prefixed with its code.
        /// </summary>
        public async Task<string> RebootBatch(string account, string region, List<RebootRequest> workSpaces)
        {
            try
            {
                // The context outlives all attempts. If an attempt throws after some rows were
                // saved, the next attempt sends the whole batch again.
                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    // Retries counts attempts from 1 and is passed to GetSleep as the attempt
                    // number. With a MaxRetries of 3, for example, attempts 1, 2 and 3 run, and a
                    // third failure drops out of the loop.
                    int Retries = 1;

                    while (Retries <= MaxRetries)
                    {
                        try
                        {
                            // A client is obtained again on every attempt, so a failure while
                            // creating the client is retried like an API failure.
                            AmazonWorkSpacesClient ac = await GetWorkSpaceClient(account, region);

                            RebootWorkspacesRequest rr = new RebootWorkspacesRequest();
                            // The caller's list is sent as is. The API reports per-workspace
                            // failures in FailedRequests instead of throwing, so a partly failed
                            // batch still reaches the bookkeeping below.
                            rr.RebootWorkspaceRequests = workSpaces;

                            var resp = await ac.RebootWorkspacesAsync(rr);

                            foreach (var wus in workSpaces)
                            {
                                // Matching is by WorkspaceId. For a batch of A, B and C where only
                                // B is in FailedRequests, A and C get a LastReboot stamp and B is
                                // only logged below.
                                if (!resp.FailedRequests.Any(x => x.WorkspaceId == wus.WorkspaceId))
                                {
                                    // The row is looked up by WorkSpId, the WorkSpaces id, not by
                                    // DirectoryWorkspaceId.
                                    var wrk = db.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == wus.WorkspaceId);

                                    wrk.LastReboot = DateTime.Now;

                                    // Saving inside the loop commits each successful workspace on
                                    // its own, before the next one is looked up.
                                    db.SaveChanges();

                                    _amazonCoreService.WriteToFile("AS5547 WorkSpace Rebooted " + wrk.WorkSpId + " " + DateTime.Now.ToString());
                                }

                            }

                            // Failed reboots are written to the log file only. No database row
                            // changes for them.
                            foreach (var fq in resp.FailedRequests)
                            {
                                _amazonCoreService.WriteToFile("AS5540 WorkSpace Failed to reboot " + fq.WorkspaceId + " " + fq.ErrorMessage + " " + DateTime.Now.ToString());
                            }

                            Retries = 10;

                            // This is the status of the batch call as a whole, so it can read "OK"
                            // even when some items are in FailedRequests.
                            return resp.HttpStatusCode.ToString();

                        }
                        catch (Exception ex)
                        {
                            // Any exception in the attempt lands here: client creation, the API
                            // call or the database update.
                            _amazonCoreService.WriteToFile("AS5560 AWS API Not accepting requests " + ex.Message + " " + DateTime.Now.ToString());
                            // Task.Delay waits without blocking a thread, unlike the Thread.Sleep
                            // used in RebootWorkspace.
                            await Task.Delay(_amazonCoreService.GetSleep(Retries, account, region));
                            Retries++;
                        }
                    }

                    // Reached only after every attempt has thrown.
                    return "A5674 Maximum Retries";
                }

            }
            catch (Exception ex)
            {
                // Exceptions whose message contains the null-reference text are still returned to
                // the caller but are not written to the log file.
                if (!ex.Message.Contains("Object reference not set"))
                {
                    _amazonCoreService.WriteToFile("AS5682 Error Rebooting WorkSpace " + ex.Message + " " + DateTime.Now.ToString());
                }

                return "AS5685 " + ex.Message;
            }
        }

        /// <summary>
        /// Reboots one workspace by its database id, and is also the method Hangfire runs later
        /// when a reboot is rescheduled. If the API rejects the reboot because of the workspace's
        /// state, the method reads the live status and then may start the workspace, queue a later
        /// reboot, or only log. Exceptions in an attempt are retried up to MaxRetries.
        /// </summary>
        public async Task<string> RebootWorkspace(int id)
        {
            // wsname is declared outside the try so the outer catch can put the WorkSpaces id in
            // its log line.
            string wsname = "";
            var ws = new DirectoryWorkspace();

            try
            {
                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    ws = db.DirectoryWorkspaces.FirstOrDefault(x => x.DirectoryWorkspaceId == id);
                    
                    // A missing row ends the call without contacting AWS.
                    if (ws == null)
                    {
                        _amazonCoreService.WriteToFile("Could not find WorkSpace to reboot " + id.ToString() + " " + DateTime.Now.ToString());
                        return "AS 4098 - Could not find WorkSpace";
                    }

                    wsname = ws.WorkSpId;
                    int Retries = 1;

                    while (Retries <= MaxRetries)
                    {
                        try
                        {
                            AmazonWorkSpacesClient ac = await GetWorkSpaceClient(ws.Account, ws.Region);

                            var rr = new List<RebootRequest>() { 
                                new RebootRequest() {  WorkspaceId = ws.WorkSpId }
                            };

                            var rq = new RebootWorkspacesRequest() { RebootWorkspaceRequests = rr };

                            var resp = await ac.RebootWorkspacesAsync(rq);

                            // The request carries a single workspace, so the first failed entry is
                            // the only one. Only the ResourceInvalidState.Workspace code leads
                            // into the state handling. Success and any other error code both take
                            // the else branch.
                            if(resp.FailedRequests.Any() && resp.FailedRequests.FirstOrDefault().ErrorCode == "ResourceInvalidState.Workspace")
                            {
                                try
                                {
                                    // The returned status string is compared against state names.
                                    // An exception here is swallowed by the empty catch, and the
                                    // method still returns the queued message.
                                    var wrkstatus = await GetWorkSpaceStatus(ws.WorkSpId,ws.Account,ws.Region);

                                    if (wrkstatus == "STOPPED")
                                    {
                                        // Any reboot jobs already scheduled for this id are
                                        // deleted before a new one is scheduled, so jobs do not
                                        // pile up. A job matches when its method name is
                                        // RebootWorkspace and its first argument's string form
                                        // equals id. All scheduled jobs are read, from 0 to
                                        // int.MaxValue.
                                        foreach (var job in JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).Where(x => x.Value.Job.Method.Name == "RebootWorkspace"))
                                        {
                                            if (job.Value.Job.Args[0].ToString() == id.ToString())
                                            {
                                                BackgroundJob.Delete(job.Key);
                                            }
                                        }

                                        // The workspace is started, and the reboot is retried 15
                                        // minutes later so the start has time to finish.
                                        await StartWorkspaceForReboot(id);

                                        // Hangfire stores the call with its id. When the job runs,
                                        // the method starts again from the top and re-reads the
                                        // row.
                                        BackgroundJob.Schedule(() => RebootWorkspace(id), TimeSpan.FromMinutes(15));

                                        _amazonCoreService.WriteToFile("Starting Stopped WorkSpace to reboot " + ws.WorkSpId + " " + DateTime.Now.ToString());

                                        // A Hangfire run has no HTTP context, so the audit records
                                        // "System". A web request records the signed-in user's
                                        // name.
                                        string? currentUsr = _httpContextAccessor.HttpContext?.User.Identity?.Name;
                                     
                                        if (string.IsNullOrEmpty(currentUsr))
                                        {
                                            _amazonCoreService.AddAudit("Starting Stopped WorkSpace to reboot ", ws.WorkSpId, ws.Username, "System", "Bulk Process");
                                        }
                                        else
                                        {
                                            _amazonCoreService.AddAudit("Starting Stopped WorkSpace to reboot ", ws.WorkSpId, ws.Username, currentUsr, "Bulk Process");
                                        }
                                    }
                                    else if (wrkstatus == "STARTING")
                                    {
                                        // A workspace that is already starting needs no start
                                        // call, only the cleanup and a reboot scheduled 15 minutes
                                        // later.
                                        foreach (var job in JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).Where(x => x.Value.Job.Method.Name == "RebootWorkspace"))
                                        {
                                            if (job.Value.Job.Args[0].ToString() == id.ToString())
                                            {
                                                BackgroundJob.Delete(job.Key);
                                            }
                                        }

                                        BackgroundJob.Schedule(() => RebootWorkspace(id), TimeSpan.FromMinutes(15));

                                        _amazonCoreService.WriteToFile("Starting WorkSpace scheduled to reboot " + ws.WorkSpId + " " + DateTime.Now.ToString());

                                        string? currentUsr = _httpContextAccessor.HttpContext?.User.Identity?.Name;

                                        if (string.IsNullOrEmpty(currentUsr))
                                        {
                                            _amazonCoreService.AddAudit("Starting WorkSpace scheduled to reboot ", ws.WorkSpId, ws.Username, "System", "Bulk Process");
                                        }
                                        else
                                        {
                                            _amazonCoreService.AddAudit("Starting WorkSpace scheduled to reboot ", ws.WorkSpId, ws.Username, currentUsr, "Bulk Process");
                                        }
                                    }
                                    else if(wrkstatus == "STOPPING")
                                    {
                                        foreach (var job in JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).Where(x => x.Value.Job.Method.Name == "RebootWorkspace"))
                                        {
                                            if (job.Value.Job.Args[0].ToString() == id.ToString())
                                            {
                                                BackgroundJob.Delete(job.Key);
                                            }
                                        }

                                        // A stopping workspace cannot be started yet. The start
                                        // runs at 10 minutes and the reboot at 20 minutes, so the
                                        // reboot comes 10 minutes after the start attempt. The
                                        // cleanup loop above matches only RebootWorkspace jobs, so
                                        // earlier StartWorkspaceForReboot jobs are not removed.
                                        BackgroundJob.Schedule(() => StartWorkspaceForReboot(id), TimeSpan.FromMinutes(10));
                                        BackgroundJob.Schedule(() => RebootWorkspace(id), TimeSpan.FromMinutes(20));

                                        _amazonCoreService.WriteToFile("Stopping WorkSpace scheduled to restart then reboot " + ws.WorkSpId + " " + DateTime.Now.ToString());

                                        string? currentUsr = _httpContextAccessor.HttpContext?.User.Identity?.Name;

                                        // This has the same effect as the if/else used in the
                                        // other branches: the user name if present, otherwise
                                        // "System".
                                        string by = !string.IsNullOrEmpty(currentUsr) ? currentUsr : "System";
                                        _amazonCoreService.AddAudit("Stopping WorkSpace scheduled to restart then reboot ", ws.WorkSpId, ws.Username, by , "Bulk Process");
                                    }
                                    else if(wrkstatus == "REBOOTING")
                                    {
                                        // A reboot already in progress needs nothing further. No
                                        // job is scheduled and existing ones are left alone.
                                        _amazonCoreService.WriteToFile("WorkSpace Already Rebooting " + ws.WorkSpId + " " + DateTime.Now.ToString());
                                    }
                                    else
                                    {
                                        // Any other state is only logged. Reboot jobs that are
                                        // already scheduled stay in place.
                                        _amazonCoreService.WriteToFile("WorkSpace not in a state to AutoReboot " + wrkstatus + " " + ws.WorkSpId + " " + DateTime.Now.ToString());
                                    }                                
                                }
                                catch
                                {

                                }

                                // The same text is returned whichever state branch ran, including
                                // the already-rebooting and unhandled states.
                                return "WorkSpace will be started and a reboot queued";                      
                            }
                            else
                            {
                                try
                                {
                                    // The audit label tells the two callers apart. With no user,
                                    // the reboot is recorded as "Auto Reboot" by System. With a
                                    // user, it is recorded as "Requested Process".
                                    string? currentUsr = _httpContextAccessor.HttpContext?.User.Identity?.Name;
                                    if (string.IsNullOrEmpty(currentUsr))
                                    {
                                        _amazonCoreService.AddAudit("Reboot WorkSpace ", ws.WorkSpId, ws.Username, "System", "Auto Reboot");
                                    }
                                    else
                                    {
                                        _amazonCoreService.AddAudit("Reboot WorkSpace ", ws.WorkSpId, ws.Username, currentUsr, "Requested Process");
                                    }

                                    // Once the reboot call has gone through, pending reboot jobs
                                    // for this id are deleted. This keeps a reboot queued earlier
                                    // by a state branch from running a second time.
                                    foreach (var job in JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).Where(x => x.Value.Job.Method.Name == "RebootWorkspace"))
                                    {
                                        if (job.Value.Job.Args[0].ToString() == id.ToString())
                                        {
                                            BackgroundJob.Delete(job.Key);
                                        }
                                    }

                                    _amazonCoreService.WriteToFile("WorkSpace Rebooted " + ws.WorkSpId + " " + DateTime.Now.ToString());
                                }
                                catch
                                {

                                }

                                // This is the HTTP status name of the reboot call, such as "OK".
                                return resp.HttpStatusCode.ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            _amazonCoreService.WriteToFile("AS 5106 4160 4178 AWS API Not accepting requests " + ex.Message + " " + DateTime.Now.ToString());
                            // Thread.Sleep blocks the executing thread for the GetSleep delay
                            // before the next attempt.
                            Thread.Sleep(_amazonCoreService.GetSleep(Retries, ws.Account, ws.Region));
                            Retries++;
                        }
                    }

                    return "AS 5111 Maximum Retries";
                }

            }
            catch (Exception ex)
            {
                // Exceptions outside the retry loop are returned with their message. The log line
                // includes both the database id and the WorkSpaces id, when it was already read.
                if (!ex.Message.Contains("Object reference not set"))
                {
                    _amazonCoreService.WriteToFile("Error Rebooting WorkSpace " + id.ToString() + " " + wsname + " " + ex.Message + " " + DateTime.Now.ToString());
                }

                return "AS 4170 " + ex.Message;
            }     
        }

        /// <summary>
        /// Rebuilds one workspace by its database id. A missing row, the NoRebuild tag, a failed
        /// request or any exception all return "Bad Request". Otherwise the method returns the HTTP
        /// status name. For AD-integrated accounts it also stores a PortalTask row after the
        /// rebuild is accepted.
        /// </summary>
        public async Task<string> RebuildWorkspace(int id)
        {
            // The acting user is the signed-in name, or "System" when there is no HTTP context.
            string username = _httpContextAccessor.HttpContext?.User.Identity?.Name ?? "System";

            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                // Tags are loaded with the row so the NoRebuild check runs on the loaded
                // collection.
                var workspace = await db.DirectoryWorkspaces.Include(x => x.WorkspaceTags).FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == id);

                if(workspace == null)
                {
                    return "Bad Request";
                }

                try
                {
                    // A workspace tagged NoRebuild is skipped. The skip is audited and AWS is
                    // never called.
                    if(workspace.WorkspaceTags.Any(x => x.TagName == "NoRebuild"))
                    {
                        _amazonCoreService.AddAudit("Skip Rebuild by tag for WorkSpace", workspace.WorkSpId, username);
                        return "Bad Request";
                    }

                    var ac = await GetWorkSpaceClient(workspace.Account, workspace.Region);

                    RebuildRequest rbrq = new RebuildRequest() { WorkspaceId = workspace.WorkSpId };
                    List<RebuildRequest> rbrql = new List<RebuildRequest>() { rbrq };
                    RebuildWorkspacesRequest rbspcsq = new RebuildWorkspacesRequest() { RebuildWorkspaceRequests = rbrql };

                    var rebuildWorkspacesResponse = await ac.RebuildWorkspacesAsync(rbspcsq);
                    // The first failure's message goes into the audit. The later steps, including
                    // the PortalTask, are skipped.
                    if (rebuildWorkspacesResponse.FailedRequests != null && rebuildWorkspacesResponse.FailedRequests.Count > 0)
                    {
                        _amazonCoreService.AddAudit("Rebuild WorkSpace Failed " + rebuildWorkspacesResponse.FailedRequests[0].ErrorMessage, workspace.WorkSpId, username);
                        return "Bad Request";
                    }

                    _amazonCoreService.AddAudit("Rebuild WorkSpace", workspace.WorkSpId, username);

                    // The account row is found by matching AccountId against the workspace's
                    // Account value. Its ADIntegrated flag decides whether a PortalTask is queued.
                    var awsa = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == workspace.Account);

                    if (awsa.ADIntegrated)
                    {
                        // The task starts at Step 100 with DeleteComputerObject set, and carries
                        // the computer name the workspace had before the rebuild along with its
                        // directory and workspace ids.
                        var po = new PortalTask()
                        {
                           Step = 100,
                           originalcomputername = workspace.ComputerName,
                           Account = workspace.Account,
                           DirectoryId = workspace.DirectoryId,
                           workspaceid = workspace.WorkSpId,
                            DeleteComputerObject = true

                        };

                        await db.PortalTasks.AddAsync(po);
                        await db.SaveChangesAsync();
                    }                   

                    return rebuildWorkspacesResponse.HttpStatusCode.ToString();
                }
                catch(Exception ex)
                {
                    // In this catch the audit entry is keyed by the database id as a string, not
                    // by WorkSpId.
                    _amazonCoreService.AddAudit("Restore WorkSpace Failed " + ex.Message, id.ToString(), username);
                    return "Bad Request";
                }
            }
        }

        /// <summary>
        /// Runs in two phases. First it posts form-encoded credentials to get a bearer token. Then
        /// it posts a JSON request asking to remove groupname from username. Failures in either
        /// phase are logged and not thrown, and the second phase runs even when the first failed.
        /// An exception from GetEIMSecret happens before both try blocks, so it reaches the caller.
        /// </summary>
        public async Task RemoveFromEIMGroup(string username, string groupname)
        {
            var settings = await _configurationService.GetCustomSettings();

            string clientSecret = settings.EIMSecret;

            // The EIMSecret setting is used as the Secrets Manager secret name. The secret
            // supplies the grant type and the client id.
            EIMCredentials c = await GetEIMSecret(clientSecret);

            string grant_type = c.EIMGrantType;
            string client_id = c.EIMClientId;

            // The token stays empty unless the first phase succeeds, and an empty token is still
            // sent as the Bearer value below.
            string token = string.Empty;

            string tokenUrl = "https://oauth2.identity-provider.example/oauth2/v1/tokens/bearer ";

            try
            {
                using var client = new HttpClient();

                var request = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
                request.Content = new StringContent("", Encoding.UTF8, "application/x-www-form-urlencoded");

                Dictionary<string, string> formData = new Dictionary<string, string>
                {
                    { "grant_type", grant_type } ,
                    { "client_secret", clientSecret },
                    { "client_id", client_id }
                };

                // GetUrlEncodedFormData encodes the three form fields. The result replaces the
                // empty placeholder content set above.
                var urlEncodedFormData = GetUrlEncodedFormData(formData);
                request.Content = new StringContent(urlEncodedFormData, Encoding.UTF8, "application/x-www-form-urlencoded");
                // Send the request and get the response
                var response = await client.SendAsync(request);

                // Check if the response is successful
                if (response.IsSuccessStatusCode)
                {
                    // Read the response content as a string
                    var responseContent = await response.Content.ReadAsStringAsync();

                    _amazonCoreService.WriteToFile("AS11503 EIM Success " + DateTime.Now.ToString());

                    // Only access_token is read from the deserialized TokenResponse.
                    var tr = JsonConvert.DeserializeObject<TokenResponse>(responseContent);

                    token = tr.access_token;
                }
                else
                {
                    _amazonCoreService.WriteToFile("AS11509 EIM Error " + response.StatusCode.ToString() + " " + DateTime.Now.ToString());
                    _loggingService.CreateLog($"EIM error: {response.StatusCode}", "AmazonWorkspaceService", "RemoveFromEIMGroup", LoggingSeverity.Error);
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AS11515 EIM Error Fetching OAuth2 Token " + ex.Message + " " + DateTime.Now.ToString());
                _loggingService.CreateLog(ex.Message, "AmazonWorkspaceService", "RemoveFromEIMGroup", LoggingSeverity.Fatal, ex);
            }

            try
            {
                using var clientx = new HttpClient();
                string webhook = "https://identitylifecycle.identity-provider.example/ils/v1/access";
                var request = new HttpRequestMessage(HttpMethod.Post, webhook);
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // A new GUID is made for each call and sent as the request's requestId.
                string uniqueKey = Guid.NewGuid().ToString();

                _amazonCoreService.WriteToFile("AS11534 EIM Request " + request.Method + " " + request.RequestUri + " " + DateTime.Now.ToString());
                _loggingService.CreateLog($"EIM Request: {request.Method} {request.RequestUri}", "AmazonWorkspaceService", "RemoveFromEIMGroup", LoggingSeverity.Information);

                // The JSON is built by concatenating strings. username fills both requesterLogin
                // and userLogin, and the single entitlement entry names groupname with operation
                // "remove".
                string body = @"{
                        ""source"": ""Dorlafen"",
                        ""requestId"": """ + uniqueKey + @""",
                        ""requesterLogin"": """ + username + @""",
                        ""userLogin"": """ + username + @""",
                        ""applicationName"": ""CloudPC"",
                        ""requestEntity"": {
                            ""entitlements"": [{
                                ""entitlementName"": """ + groupname + @""",
                                ""operation"": ""remove""
                            }]
                        }
                    }";

                // The complete request body is written to the log file before sending.
                _amazonCoreService.WriteToFile("AS11549 EIM RequestJson " + body.ToString() + " " + DateTime.Now.ToString());

                request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

                var retResponse = await clientx.SendAsync(request);

                // Check if the response is successful
                if (retResponse.IsSuccessStatusCode)
                {
                    // Read the response content as a string
                    var responseContent = await retResponse.Content.ReadAsStringAsync();

                    // The success line includes the response body. The method itself returns
                    // nothing to the caller.
                    _amazonCoreService.WriteToFile("AS11559 EIM Remove Success " + responseContent + " " + DateTime.Now.ToString());
                    _loggingService.CreateLog($"EIM Remove Success", "AmazonWorkspaceService", "RemoveFromEIMGroup", LoggingSeverity.Information);
                    
                    
                }
                else
                {
                    _amazonCoreService.WriteToFile("AS11563 EIM remove Error " + retResponse.StatusCode.ToString() + " " + DateTime.Now.ToString());
                    _loggingService.CreateLog($"EIM Remove Error", "AmazonWorkspaceService", "RemoveFromEIMGroup", LoggingSeverity.Error);
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AA11569 EIM Remove Error " + ex.Message + " " + DateTime.Now.ToString());
                _loggingService.CreateLog(ex.Message, "AmazonWorkspaceService", "RemoveFromEIMGroup", LoggingSeverity.Fatal, ex);
            }            
        }

        /// <summary>
        /// Reads the AWSCURRENT stage of the named secret and deserializes its SecretString JSON
        /// into EIMCredentials. The client is built with no arguments, so the SDK resolves
        /// credentials and region from its default chain. Failures are logged as Fatal and
        /// rethrown.
        /// </summary>
        public async Task<EIMCredentials> GetEIMSecret(string secretName)
        {
            var secretsManagerClient = new AmazonSecretsManagerClient();

            var request = new Amazon.SecretsManager.Model.GetSecretValueRequest
            {
                SecretId = secretName,
                VersionStage = "AWSCURRENT"
            };

            try
            {
                var response = await secretsManagerClient.GetSecretValueAsync(request);
                return JsonConvert.DeserializeObject<EIMCredentials>(response.SecretString);
            }
            catch (Exception ex)
            {
                _loggingService.CreateLog(ex.Message, "AmazonWorkspaceService", "GetEIMSecret", LoggingSeverity.Fatal, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends one RestoreWorkspace request for the row's WorkSpId, audits it and returns the
        /// HTTP status name. A missing row or any exception returns "Bad Request"; the exception is
        /// audited first.
        /// </summary>
        public async Task<string> RestoreWorkspace(int id)
        {
            string username = _httpContextAccessor.HttpContext?.User.Identity?.Name ?? "System";

            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.DirectoryWorkspaceId == id);

                if (workspace == null)
                {
                    return "Bad Request";
                }

                try
                {
                    var ac = await GetWorkSpaceClient(workspace.Account, workspace.Region);

                    Amazon.WorkSpaces.Model.RestoreWorkspaceRequest rr = new Amazon.WorkSpaces.Model.RestoreWorkspaceRequest() { WorkspaceId = workspace.WorkSpId };

                    var resp = await ac.RestoreWorkspaceAsync(rr);

                    _amazonCoreService.AddAudit("Restore WorkSpace", workspace.WorkSpId, username);

                    return resp.HttpStatusCode.ToString();
                }
                catch (Exception ex)
                {
                    _amazonCoreService.AddAudit("Restore WorkSpace Failed " + ex.Message, workspace.WorkSpId, username);

                    return "Bad Request";
                }
            }
        }
        #endregion

        #region Scheduled Task Operations

        /// <summary>
        /// Counts PortalTasks at Step 600 that are not yet completed. With Entity Framework the
        /// Where and Count are translated into a single count query.
        /// </summary>
        public int ScheduledTerminationCount()
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return db.PortalTasks.Where(x => x.Step == 600 && !x.Completed).Count();
            }
        }
        #endregion
    }
}
