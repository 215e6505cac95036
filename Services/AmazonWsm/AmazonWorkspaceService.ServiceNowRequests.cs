/*
 * Handles WorkSpace lifecycle requests: rebuilding or scheduling termination of a stored
 * WorkSpace, mailing a daily activity report, sending a rebuild notice, and provisioning or
 * terminating a WorkSpace for SNOW requests. Most methods open their own context from
 * _contextFactory and read the stored WorkSpace, directory or portal settings. Those that reach
 * AWS get a client from GetWorkSpaceClient for the record's account and region. Outcomes are
 * recorded as PortalTask rows, DirectoryWorkspace changes, audit entries and file log lines.
 * Failures are mostly caught and logged rather than thrown, so the string-returning SNOW methods
 * report problems through their returned text.
 */
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpaces;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using System.Text;
using Microsoft.AspNetCore.Http;
using Models;
using Models.Dto;
using Models.Requests;
using System.Text.Json;
using Utilities;
using Services.AmazonWsm;
using System.Net.Mail;
using System.DirectoryServices.AccountManagement;
using ClosedXML.Excel;

namespace Services.AmazonWsm;
public partial class AmazonWorkspaceService : IAmazonWorkspaceService
{
    /// <summary>
    /// Submits a rebuild for the WorkSpace whose DirectoryWorkspaceId is id, unless it carries a
    /// NoRebuild tag. For AD-integrated accounts it also queues a PortalTask flagged to delete the
    /// computer object. An unknown id does nothing. Every exception is written to the file log and
    /// none is thrown, so the caller cannot tell success from failure.
    /// </summary>
    public async Task ScheduleRebuildWorkspace(int id, string username)
    {
        try {
            await using var db = _contextFactory.CreateDbContext();
            // The tags are loaded in the same query so that the NoRebuild check below has a
            // populated collection to inspect.
            var workSpace = await db.DirectoryWorkspaces.Include(x => x.WorkspaceTags).FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == id);
            if (workSpace != null)
            {

                // This runs in memory with ordinal string equality, so only an exact TagName of
                // NoRebuild skips the rebuild. A tag named norebuild does not. A skip is audited
                // and returns before any API call.
                if(workSpace.WorkspaceTags.Any(x => x.TagName == "NoRebuild")){
                    _amazonCoreService.AddAudit("Skip Rebuild by tag for WorkSpace ", workSpace.WorkSpId, workSpace.Username, username, "Rebuild WorkSpace", false, 3);
                    return;
                }

                try{
                    // This inner try lets API and client failures log a different message from
                    // lookup failures caught by the outer handler. Neither one rethrows.
                    var client = await GetWorkSpaceClient(workSpace.Account, workSpace.Region);
                        
                        //rebuild workspace
                        var req = new List<RebuildRequest>();
                        // The API takes a batch, so the single WorkSpace is wrapped in a
                        // one-element list.
                        req.Add(new RebuildRequest()
                        {
                            WorkspaceId = workSpace.WorkSpId
                        });
                    
                        var rq = new RebuildWorkspacesRequest()
                        {
                            RebuildWorkspaceRequests = req
                        };
                        var rebuildResponse = await client.RebuildWorkspacesAsync(rq);
                        // The API reports per-WorkSpace failures in FailedRequests instead of
                        // throwing. On failure only the file log is written, and the method
                        // returns before any audit or PortalTask is recorded. With one request,
                        // index 0 holds its error.
                        if (rebuildResponse.FailedRequests != null && rebuildResponse.FailedRequests.Count > 0)
                        {
                            _amazonCoreService.WriteToFile("Rebuild WorkSpace Failed " + workSpace.WorkSpId + " " + rebuildResponse.FailedRequests[0].ErrorMessage + " " + DateTime.Now.ToString());
                            return;
                        }

                        var acc = db.AWSAccounts.FirstOrDefault(x => x.AccountId == workSpace.Account);
                        // The audit is written only after the rebuild was accepted. Its process
                        // label is Bulk Process, whichever caller started it.
                        _amazonCoreService.AddAudit("Rebuild WorkSpace ", workSpace.WorkSpId, workSpace.Username, username, "Bulk Process", false, 3);
                        // Only accounts marked ADIntegrated get the follow-up task. For others the
                        // method ends after the audit.
                        if(acc.ADIntegrated){
                            // The task records the computer name, account, directory and WorkSpace
                            // id with DeleteComputerObject set and Step 100. Nothing else is
                            // executed here.
                            var task = new PortalTask()
                            {
                                Step = 100,
                                originalcomputername = workSpace.ComputerName,
                                Account = workSpace.Account,
                                DirectoryId = workSpace.DirectoryId,
                                workspaceid = workSpace.WorkSpId,
                                DeleteComputerObject = true,
                                
                            };

                            db.PortalTasks.Add(task);

                            // This saves only the new task, since nothing else in this context was
                            // changed.
                            db.SaveChanges();
                        }

                }
                catch (Exception ex)
                {
                   // API and client errors end up here. Nothing is rethrown, and no audit or task
                   // is written.
                   _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 4288 " + ex.Message + " " + DateTime.Now.ToString());
                }                    
            }
        } catch (Exception ex) {
            // Lookup and context failures are caught here and logged with the requested id.
            _amazonCoreService.WriteToFile("Error Rebuilding WorkSpace " + id.ToString() + " " + ex.Message + " " + DateTime.Now.ToString());
        }
    }

    /// <summary>
    /// Records a delayed termination and does not call AWS. It inserts a PortalTask whose
    /// ActionDateTime is terminateDate, as given, with Step 601 and DeleteComputerObject set. An id
    /// with no record does nothing, and errors are only written to the file log.
    /// </summary>
    public async Task ScheduleTerminate(int id, string username, DateTime terminateDate)
    {
        await using var db = _contextFactory.CreateDbContext();
        try
        {

            // FindAsync looks up by primary key and can return an entity the context already
            // tracks without querying.
            var workspace = await db.DirectoryWorkspaces.FindAsync(id);

            if (workspace != null)
            {

                //insert delayed termination


                var task = new PortalTask()
                {
                    Account = workspace.Account,
                    ActionDateTime = terminateDate,
                    DeleteComputerObject = true,
                    UpdateTime = DateTime.Now,
                    originalcomputername = workspace.ComputerName,
                    DirectoryId = workspace.DirectoryId,
                    Initiator = username,
                    message = "Termination Scheduled",
                    Step = 601,
                    workspaceid = workspace.WorkSpId,
                    WorkSpaceDirectoryId = workspace.DirectoryWorkspaceId,
                    UserName = workspace.Username

                };

                db.PortalTasks.Add(task);
                db.SaveChanges();
                // The audit runs only after SaveChanges succeeds. If the save throws, the catch
                // below logs it and no audit is written.
                _amazonCoreService.AddAudit("Termination Scheduled", workspace.WorkSpId, username);
            }

        }
        catch (Exception ex)
        {
            _amazonCoreService.WriteToFile("AS886 Error scheduling termination " + ex.Message+DateTime.Now);
        }

    }

    /// <summary>
    /// Mails the previous day's activity rows as an Excel attachment when ActivityReporting is
    /// enabled, and does nothing otherwise. A missing ReportEmail throws, and that exception is
    /// caught below. Any failure outside the send is logged both to the logging service and the
    /// file log.
    /// </summary>
    public async Task SendActivityLog()
    {
        try
        {
        using var db = _contextFactory.CreateDbContext();
        // Only the first configuration row is used. If there is none, the property access below
        // throws and the outer catch logs it.
        var portalSettings = db.PortalConfiguration.FirstOrDefault();
        if (portalSettings.ActivityReporting)
        {
            if (string.IsNullOrEmpty(portalSettings.ReportEmail))
            {
                throw new Exception("Reporting email is missing");
            }

            // Covers all of the previous calendar day: yesterday 00:00:00 up to, but not including,
            // today 00:00:00.
            var yesterday = DateTime.Today.AddDays(-1);
            var today = DateTime.Today;
            // Suppose the job runs at 08:00 on some day. The range then runs from the previous
            // midnight to this midnight, and a row stamped exactly at this midnight waits for the
            // next day's report. Sorting by Username, then ActivityTime, keeps each user's rows
            // together in time order.
            var activities = await db.Activities.Where(x => x.ActivityTime >= yesterday && x.ActivityTime < today).OrderBy(x=>x.Username).ThenBy(x=>x.ActivityTime).ToListAsync();

            // A DataTable is built so that ClosedXML can turn the rows into a worksheet below.
            var table = DataProcessing.ToDataTable(activities);
            String fileName = "Activity.xlsx";

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Hello, this is an automated message sent from the AWS WorkSpace Management Portal");

            //email settings
            var fromAddress = portalSettings.ReportEmail;
            // The ReportEmail value read above goes to MailMessage as the recipient, while
            // FromEmail is the sender. The SMTP host, port and credentials all come from the same
            // configuration row.
            var smtp = portalSettings.SMTPServer;
            var port = (int)portalSettings.SMTPPort;
            var user = portalSettings.SMTPUser;
            var pwd = portalSettings.SMTPPwdDecrypted;

            using System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(smtp, port);
            // With System.Net.Mail.SmtpClient, EnableSsl upgrades the connection with STARTTLS
            // rather than connecting over implicit TLS.
            smtpClient.EnableSsl = portalSettings.SMTPTLS;
            smtpClient.Credentials = new System.Net.NetworkCredential(user, pwd);

            using System.Net.Mail.MailMessage mailMessage = new System.Net.Mail.MailMessage(portalSettings.FromEmail, fromAddress);

            // The body holds only the greeting line; the data travels in the attachment.
            mailMessage.Subject = "AWS WorkSpace Report";
            mailMessage.Body = sb.ToString();

            mailMessage.Subject = mailMessage.Subject;
            mailMessage.Body = mailMessage.Body;

            using (XLWorkbook wb = new XLWorkbook())
            {
                // The DataTable becomes a worksheet in a fresh workbook held in memory.
                wb.Worksheets.Add(table);

                using (MemoryStream stream = new MemoryStream())
                {
                    wb.SaveAs(stream);
                    var writer = new StreamWriter(stream);
                    // SaveAs leaves the stream positioned at its end. Rewinding to 0 is needed
                    // because the attachment would otherwise read nothing and the file would be
                    // empty.
                    stream.Position = 0;

                    // The attachment reads from this stream, so Send has to happen inside this
                    // using block, before the stream is disposed.
                    mailMessage.Attachments.Add(new Attachment(stream, fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));

                    try
                    {
                        // Send is synchronous and blocks until the server answers. A send failure
                        // is written only to the file log, unlike the errors handled by the outer
                        // catch.
                        smtpClient.Send(mailMessage);
                    }
                    catch (Exception ex)
                    {
                        _amazonCoreService.WriteToFile("Error Sending  Activity Log " + ex.Message + " " + DateTime.Now.ToString());
                    }
                }
            }
        }
        }
        catch (Exception ex)
        {
            // This catches the missing-email exception as well as configuration, query and
            // workbook errors, and logs each one in both places.
            _loggingService.CreateLog(ex.Message, nameof(AmazonWorkspaceService), nameof(SendActivityLog), LoggingSeverity.Error, ex, LogSource.AmazonServices);
            _amazonCoreService.WriteToFile("Send Activity Log error  " + ex.Message + " " + DateTime.Now.ToString());
        }
    }

    /// <summary>
    /// Sends the RebuildScheduled template to toAddress. The dictionary keys workspaceId and
    /// rebuildTime must match the template's placeholder names. rebuildTime is passed as
    /// already-formatted text. There is no try here, so exceptions from the communication service
    /// reach the caller.
    /// </summary>
    public async Task SendRebuildScheduled(WsmContext db, string toAddress, string workspaceId, string rebuildTime)
    {
        
        var request = new TemplatedCommunicationRequest
        {
            TemplateName = "RebuildScheduled",
            ToAddress = toAddress,
            TemplateValues = new Dictionary<string, string>
            {
                { "workspaceId", workspaceId },
                { "rebuildTime", rebuildTime },
            }
        };

        await _communicationService.SendTemplatedCommunication(request);
    }

    /// <summary>
    /// Creates one WorkSpace for a SNOW request and returns an empty string when it is submitted
    /// and recorded. Otherwise it returns an error text, Details missing for empty input, or a
    /// fixed message for an unknown directory. On success a PortalTask and a DirectoryWorkspace row
    /// are saved and the creation is reported.
    /// </summary>
    public async Task<string> SnowCreate(string samaccount, string directoryid, string bundleid, string mode, bool root, bool user, string apiKey)
    {
        string errormessage = "";
        try
        {

            _amazonCoreService.WriteToFile("Start SNOW Provision " + samaccount + " " + DateTime.Now.ToString());

            if (string.IsNullOrEmpty(samaccount) || string.IsNullOrEmpty(directoryid) || string.IsNullOrEmpty(bundleid))
            {
                _amazonCoreService.AddAudit("SNOW Request missing details ", "", samaccount);
                _amazonCoreService.WriteToFile("Auto Provision Request missing details " + DateTime.Now.ToString());
                return "Details missing";
            }

            var username = samaccount.Substring(samaccount.LastIndexOf("\\") + 1);

            //get the region and account from db
            Models.Directory dirRegion = new Models.Directory();

            await using (var db = _contextFactory.CreateDbContext())
            {
                // The directory row supplies the account and region for the client. If it is
                // missing, the method returns before any AWS call.
                dirRegion = db.Directories.FirstOrDefault(x => x.DirectoryId == directoryid);

                if (dirRegion == null)
                {
                    _amazonCoreService.AddAudit("Auto Provision Suspended, Request for deleted Directory ", directoryid, samaccount);
                    _amazonCoreService.WriteToFile("Auto Provision Suspended, Request for deleted Directory " + directoryid + " " + DateTime.Now.ToString());
                    return "Error Provisiong WorkSpaces";
                }
            }

            var tags = new List<Tag>();

            var client = await GetWorkSpaceClient(dirRegion.AccountId, dirRegion.DirectoryRegion);


            // mode is passed through unchanged as the running mode, so the API decides whether the
            // value is valid.
            var workspaceProperties = new WorkspaceProperties
            {
                RunningMode = mode
            };

            var requests = new List<WorkspaceRequest>();

            // Each volume flag is passed as given, so either volume can be encrypted on its own. A
            // key is chosen whenever at least one of them is set.
            if (user || root)
            {

                // This default alias is used unless CustomKMSKey is on and the directory's
                // DirectoryAccounts row holds a non-empty KMSKey. For example, with CustomKMSKey
                // on and an empty KMSKey, the default alias is kept.
                string kmskey = "alias/aws/workspaces";
                
                using(var db = _contextFactory.CreateDbContext())
                {
                    var custom = db.CustomSettings.FirstOrDefault().CustomKMSKey;
                    if(custom){
                        var dirkey = db.DirectoryAccounts.FirstOrDefault(x=>x.DirectoryId == directoryid).KMSKey;
                        if(!string.IsNullOrEmpty(dirkey)){
                            kmskey = dirkey;
                        }
                    }

                }

                

                //encrypt WorkSpace
                var request = new WorkspaceRequest
                {
                    BundleId = bundleid,
                    DirectoryId = directoryid,
                    UserName = username,
                    WorkspaceProperties = workspaceProperties,
                    RootVolumeEncryptionEnabled = root,
                    UserVolumeEncryptionEnabled = user,
                    VolumeEncryptionKey = kmskey

                };

                if (tags.Count > 0)
                {
                    request.Tags = tags;
                }
                requests.Add(request);
            }
            else
            {
                // Without encryption the request carries no VolumeEncryptionKey or volume flags.
                var request = new WorkspaceRequest
                {
                    BundleId = bundleid,
                    DirectoryId = directoryid,
                    UserName = username,
                    WorkspaceProperties = workspaceProperties
                };
                if (tags.Count > 0)
                {
                    request.Tags = tags;
                }
                requests.Add(request);
            }


            // A single-element batch: the response lists this one WorkSpace as either pending or
            // failed.
            var createRequest = new CreateWorkspacesRequest
            {
                Workspaces = requests
            };

            try
            {
                _amazonCoreService.WriteToFile("Requesting Create SNOW WorkSpace " + samaccount + " " + DateTime.Now.ToString());
                // Per-WorkSpace failures come back in FailedRequests rather than as exceptions, so
                // both lists are examined below.
                var startResponse = await client.CreateWorkspacesAsync(createRequest);
                string wsid = "";
                {
                    // The WorkSpace id from the first pending entry is kept in wsid for the task
                    // and record written below.
                    if (startResponse.PendingRequests.Any())
                    {
                        _amazonCoreService.WriteToFile("Creating WorkSpace started for " + startResponse.PendingRequests[0].WorkspaceId + " " + DateTime.Now.ToString());
                        wsid = startResponse.PendingRequests.FirstOrDefault().WorkspaceId;
                        _amazonCoreService.AddAudit("Create WorkSpace started for " + samaccount, wsid, samaccount);
                        _amazonCoreService.WriteToFile("Creation of WorkSpace " + wsid + " Pending " + DateTime.Now.ToString());
                    }

                    // A failure returns the API's message at once, so no task or
                    // DirectoryWorkspace row is written.
                    if (startResponse.FailedRequests.Count >= 1)
                    {
                        var req = startResponse.FailedRequests.FirstOrDefault();
                        errormessage = req.ErrorMessage;
                        _amazonCoreService.AddAudit("Create WorkSpace Failed " + errormessage, "", samaccount);
                        _amazonCoreService.WriteToFile("AS7930 Creating WorkSpace Failed for " + samaccount + " " + req.ErrorMessage + " " + DateTime.Now.ToString());

                        return errormessage;
                    }

                    // Only the first pending request is checked. If the response has no pending
                    // entries (for example when the request failed and returned above),
                    // FirstOrDefault returns null and this line throws. The exception is caught
                    // below and the method returns its message.
                    if (startResponse.PendingRequests.FirstOrDefault().State.Value == "PENDING")
                    {

                        //get the user firstname and last name
                        using var ctx = _contextFactory.CreateDbContext();
                        // The email, first name and surname from the directory lookup are copied
                        // into both the task and the record.
                        var user1 = _amazonActiveDirectoryService.FindADUser(samaccount, directoryid);

                        //insert the task

                        var task = new PortalTask()
                        {
                            UpdateTime = DateTime.Now,
                            Step = 4,
                            UserName = samaccount,
                            DirectoryId = directoryid,
                            RunningMode = mode,
                            BundleId = bundleid,
                            CopyUser = false,
                            UserCreated = false,
                            CreateUser = false,
                            CreateWorkpace = true,
                            WorkSpaceCreated = true,
                            Completed = false,
                            EmailSent = false,
                            Email = user1.Email,
                            Surname = user1.LastName,
                            FirstName = user1.FirstName,
                            Initiator = "SNOW Create",
                            workspaceid = wsid,
                            Account = dirRegion.AccountId
                        };

                        // The flags mark creation as already submitted, with Completed and
                        // EmailSent both false. The task is saved on its own before the record is
                        // added.
                        ctx.PortalTasks.Add(task);

                        // This save is separate from the one for the record below. If that later
                        // save fails, this task stays in the database without a matching
                        // DirectoryWorkspace row.
                        ctx.SaveChanges();

                        //add to directory workspaces
                        var dw = new DirectoryWorkspace()
                        {
                            DirectoryId = directoryid,
                            Username = samaccount,
                            RunningMode = mode,
                            BundleId = bundleid,
                            State = "PENDING",
                            WorkSpId = wsid,
                            Updatetime = DateTime.Now,
                            LastConnect = DateTime.Now,
                            ComputerName = "PENDING",
                            ComputeTypeName = "PENDING",
                            IpAddress = "PENDING",
                            Region = dirRegion.DirectoryRegion,
                            RegCode = "PENDING",
                            Account = dirRegion.AccountId,
                            CreateDate = DateTime.Now,
                            Email = user1.Email,
                            GivenName = user1.FirstName,
                            Surname = user1.LastName
                        };

                        // Fields that are not known yet, such as computer name, IP address and
                        // registration code, are stored as the text PENDING.
                        ctx.DirectoryWorkspaces.Add(dw);
                        await ctx.SaveChangesAsync();
                        // Creation is reported only after both rows have been saved.
                        _reportService.LogCreation(wsid, samaccount);
                    }
                    else
                    {
                        // A first pending entry in any state other than PENDING writes no rows and
                        // returns its ErrorMessage text.
                        var state = startResponse.PendingRequests.FirstOrDefault();
                        errormessage = state.ErrorMessage;
                        _amazonCoreService.AddAudit("SNOW WorkSpace State was not PENDING, " + errormessage, "", samaccount);
                        _amazonCoreService.WriteToFile("SNOW WorkSpace State was not PENDING, No Task Created " + samaccount + " " + state.ErrorMessage + " " + DateTime.Now.ToString());
                    }
                }
            }
            catch (Amazon.WorkSpaces.AmazonWorkSpacesException ex)
            {
                // API exceptions are written to the console, not the file log, and their message
                // is returned to the caller.
                Console.WriteLine("AmazonWorkspaceService 6256 - (AWS Exception) Error creating WorkSpaces: " + ex.Message);
                errormessage = "Error creating WorkSpaces: " + ex.Message;
            }
            catch (Exception ex)
            {
                Console.WriteLine("AmazonWorkspaceService 6260 - Unexpected error during WorkSpace creation: " + ex.Message);
                errormessage = "Unexpected error during WorkSpace creation: " + ex.Message;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("AmazonWorkspaceService 6265 - Unexpected error: " + ex.Message);
        }
        return errormessage;
    }

    /// <summary>
    /// Terminates the WorkSpace that matches the id, directory and username, then cleans up in
    /// order. It removes an auto-provisioned user from its group, deletes the computer object, and
    /// deletes the DirectoryWorkspace row. On success it returns the HTTP status name, such as OK.
    /// Other outcomes return a descriptive error or Bad Request.
    /// </summary>
    public async Task<string> SnowTerminateWorkspace(string workSpace, string username, string directoryId)
    {
        try
        {
            await using var db = _contextFactory.CreateDbContext();

            var portalSettings = await db.PortalConfiguration.FirstOrDefaultAsync();
            // Find the workspace associated with the username
            var workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == workSpace && x.DirectoryId == directoryId && x.Username == username);
            if (workspace is null)
            {
                return "WorkSpace Not Found";
            }
            try
            {
                var client = await GetWorkSpaceClient(workspace.Account, workspace.Region);

                //terminate workspace
                var req = new List<TerminateRequest>();
                req.Add(new TerminateRequest()
                {
                    WorkspaceId = workspace.WorkSpId
                });

                var rq = new TerminateWorkspacesRequest()
                {
                    TerminateWorkspaceRequests = req
                };

                var terminateResponse = await client.TerminateWorkspacesAsync(rq);
                // A rejected termination returns before any cleanup, so the database row is kept.
                if (terminateResponse.FailedRequests != null && terminateResponse.FailedRequests.Count > 0)
                {
                    _amazonCoreService.WriteToFile("Terminate WorkSpace Failed " + workspace.WorkSpId + " " + terminateResponse.FailedRequests[0].ErrorMessage + " " + DateTime.Now.ToString());
                    return "Error Terminating WorkSpace " + workspace.WorkSpId + " " + terminateResponse.FailedRequests[0].ErrorMessage;
                }

                // Outside an HTTP request there is no HttpContext, so the audit names System as
                // the actor.
                var user1 = _httpContextAccessor.HttpContext?.User.Identity?.Name ?? "System";

                _amazonCoreService.AddAudit("AS6983 Terminate WorkSpace by " + username, workspace.WorkSpId, workspace.Username, user1, "System Process", false, 3);
                _amazonCoreService.WriteToFile("AS6984 Terminate WorkSpace by " + username + " " + workspace.Username + " " + workspace.WorkSpId + " " + DateTime.Now.ToString());
                //delete user from group if Provisiong
                try
                {
                    // Group removal applies only when AutoProvision is enabled and the record has
                    // an ApProfileId. Its errors are logged, and termination carries on to the
                    // next step either way.
                    if (portalSettings.AutoProvision)
                    {
                        //check if user workspace was created by SNOW provisioning
                        if (workspace.ApProfileId != null)
                        {
                            var dir = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == workspace.DirectoryId);
                            var apprfile = db.AutoProvision.Find((int)workspace.ApProfileId);
                            var username1 = workspace.Username.Substring(workspace.Username.LastIndexOf("\\") + 1);
                            try
                            {
                                using PrincipalContext ctx = new PrincipalContext(ContextType.Domain, dir.NetBios, dir.Account, dir.PasswordDecrypted);
                                var user = UserPrincipal.FindByIdentity(ctx, username1);
                                var group = GroupPrincipal.FindByIdentity(ctx, apprfile.GroupName);
                                // The member is removed by SamAccountName, and the change reaches
                                // the directory only when Save runs.
                                group.Members.Remove(ctx, IdentityType.SamAccountName, user.SamAccountName);
                                group.Save();
                                _amazonCoreService.WriteToFile("AS7004 The terminated WorkSpace was SNOW Provisioned and has now been removed from the group   " + apprfile.GroupName + " " + DateTime.Now.ToString());
                            }
                            catch (Exception ex)
                            {
                                _amazonCoreService.WriteToFile("AS7008 System could not remove SNOW Workspace user from Group and could be re provisioned   " + workspace.Username + " error " + ex.Message + " " + DateTime.Now.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                     _amazonCoreService.WriteToFile("AS7014 System could not remove SNOW Workspace user from Group and could be re provisioned   " + workspace.Username + " error " + ex.Message + " " + DateTime.Now.ToString());
                }
                //remove computer object

                try{
                    // Computer object deletion runs unless it is disabled in the portal
                    // configuration, and then only for accounts marked ADIntegrated.
                    if(!portalSettings.DisableDeleteComputerObject){

                        string comp_ou = "";
                        var acc = db.AWSAccounts.FirstOrDefault(x=>x.AccountId == workspace.Account);
                        if(acc.ADIntegrated){
                            var acc1 = db.DirectoryAccounts.FirstOrDefault(x=>x.DirectoryId == workspace.DirectoryId);
                            if(acc1 == null){
                                _amazonCoreService.WriteToFile("Delete Computer Error AS7028 no account details " + workspace.DirectoryId + " " + DateTime.Now.ToString());
                                _amazonCoreService.AddAudit("AS7029Delete Computer Error no account details", workspace.DirectoryId, workspace.ComputerName);
                            }
                            else
                            {

                            // comp_ou starts empty, so this always takes DefaultOu. This branch
                            // runs only when acc1 was found above.
                            if(string.IsNullOrEmpty(comp_ou)){
                                comp_ou = acc1.DefaultOu;
                            }


                            // This context is replaced through ReplaceContext in both branches
                            // below, and the finally block disposes whichever one is current.
                            PrincipalContext dirPrinCtx = new PrincipalContext(ContextType.Domain, "");

                            try
                            {

                            // With Forest on, each directory's own domain and account are used.
                            // Otherwise the portal-wide FQDN and ADUser credentials apply.
                            if (portalSettings.Forest)
                            {
                                // multiple domain settings
                                dirPrinCtx = ReplaceContext(dirPrinCtx, new PrincipalContext(ContextType.Domain, acc1.Domain, acc1.Account, acc1.PasswordDecrypted));
                                // check account format
                                if (!dirPrinCtx.ValidateCredentials(acc1.Account, acc1.PasswordDecrypted))
                                {
                                    // The retry uses the name without its domain prefix, so
                                    // DOMAIN\svc becomes svc. If that also fails, only an audit is
                                    // written, and the search below still runs with this context.
                                    var l = acc1.Account.Split('\\').Last();
                                    dirPrinCtx = ReplaceContext(dirPrinCtx, new PrincipalContext(ContextType.Domain, acc1.Domain, l, acc1.PasswordDecrypted));
                                    if (!dirPrinCtx.ValidateCredentials(l, acc1.PasswordDecrypted))
                                    {
                                        _amazonCoreService.AddAudit("AS7050 User not validated to delete computer object " + l, l, acc1.Account);
                                    }
                                }
                            }
                            else
                            {
                                dirPrinCtx = ReplaceContext(dirPrinCtx, new PrincipalContext(ContextType.Domain, portalSettings.FQDN, portalSettings.ADUser, portalSettings.ADPwdDecrypted));
                                // check account format
                                if (!dirPrinCtx.ValidateCredentials(portalSettings.ADUser, portalSettings.ADPwdDecrypted))
                                {
                                    var l = portalSettings.ADUser.Split('\\').Last();
                                    dirPrinCtx = ReplaceContext(dirPrinCtx, new PrincipalContext(ContextType.Domain, portalSettings.FQDN, l, portalSettings.ADPwdDecrypted));
                                    if (!dirPrinCtx.ValidateCredentials(l, portalSettings.ADPwdDecrypted))
                                    {
                                        _amazonCoreService.AddAudit("AS7065User not validated to delete computer object " + l, l, portalSettings.ADUser);
                                        _amazonCoreService.WriteToFile("AS7066 User not validated to delete computer object  " + workspace.DirectoryId + " " + DateTime.Now.ToString());
                                    }
                                }
                            }

                            // find the computer object by computer name
                            ComputerPrincipal computer = ComputerPrincipal.FindByIdentity(dirPrinCtx, workspace.ComputerName);
                            // A missing computer is audited as not found and is not treated as an
                            // error.
                            if (computer != null)
                            {
                                // delete the computer object
                                computer.Delete();
                                // The principal is disposed straight after Delete, since it is not
                                // used again.
                                computer.Dispose();
                                _amazonCoreService.AddAudit("Delete Computer OK", dirPrinCtx.UserName, workspace.ComputerName);
                                _amazonCoreService.WriteToFile("AS7077 Computer Object Deleted " + workspace.ComputerName);
                            }
                            else
                            {
                                _amazonCoreService.AddAudit("Computer Not Found", dirPrinCtx.UserName, workspace.ComputerName);
                                _amazonCoreService.WriteToFile("AS7083 Computer Object Not Found " + workspace.ComputerName);
                            }
                        }
                            catch (Exception ex)
                            {
                                // Errors here are logged and the method continues on to remove the
                                // database row.
                                _amazonCoreService.WriteToFile("AS7088 Error Deleting Computer Object " + workspace.ComputerName + " " + ex.Message);
                                _amazonCoreService.AddAudit("AS7089 Delete Computer Error", dirPrinCtx.UserName, workspace.ComputerName);
                            }
                            finally
                            {
                                dirPrinCtx.Dispose();
                            }
                            }
                            
                        }
                    }
                }catch(Exception ex){
                    // Reaching this catch returns before the row is removed, even though AWS
                    // already accepted the termination.
                    _amazonCoreService.WriteToFile("A7096 Error Deleting Computer Object " + workspace.ComputerName + " " + ex.Message);
                    _amazonCoreService.AddAudit("AS7097 Delete Computer Error", "", workspace.ComputerName);
                    return "Error Deleting Computer Object " + workspace.ComputerName + " " + ex.Message;
                }
                try
                {
                    // The deletion is reported before the row is removed and saved. A save failure
                    // returns an error that names the WorkSpace.
                    _reportService.LogDeletion(workspace.WorkSpId, workspace.Username);
                    db.DirectoryWorkspaces.Remove(workspace);
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("AmazonWorkspaceService 6430 - Unexpected error during WorkSpace termination: " + ex.Message);
                    return "Error Removing WorkSpace " + workspace.WorkSpId + " " + ex.Message;
                }
                // This gives the enum name of the status, for example OK for 200.
                return terminateResponse.HttpStatusCode.ToString();
            }
            catch (Amazon.WorkSpaces.AmazonWorkSpacesException ex)
            {
                Console.WriteLine("AmazonWorkspaceService 6437 - (AWS Exception) Error terminating WorkSpaces: " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("AmazonWorkspaceService 6441 - Unexpected error during WorkSpace termination: " + ex.Message);
            }
            // Any exception from the client or the API call ends up returning Bad Request after a
            // console message.
            return "Bad Request";
        }
        catch (Exception ex)
        {
            Console.WriteLine("AmazonWorkspaceService 6447 - Unexpected error: " + ex.Message);
            return "Bad Request";
        }

    }


    /// <summary>
    /// Opens a context and delegates to the overload that takes one. The await keeps the context
    /// alive until that call finishes, and it is disposed when this method returns.
    /// </summary>
    public async Task<string> StartWorkspace(int id)
    {
        await using var db = _contextFactory.CreateDbContext();
        var result = await StartWorkspace(id, db);
        return result;
    }

}
