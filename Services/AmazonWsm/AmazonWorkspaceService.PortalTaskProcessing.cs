/*
 * Works through queued portal tasks for Amazon WorkSpaces in one pass. It first trims old
 * statistics and deletes tasks that an earlier pass finished, then advances every open task as far
 * as it can. Each task is a small state machine held in its Step field together with flags such as
 * CreateUser, UserCreated, CreateWorkpace and WorkSpaceCreated. Each stage saves the task before
 * the next stage tests it, so one pass can carry a new task from account creation through to a
 * WorkSpace request. Stages that must wait on AWS, or that hit a failing dependency, leave the
 * task open, and the next call resumes it where it stopped. Active Directory work goes through
 * System.DirectoryServices.AccountManagement with a service account, and WorkSpaces calls go
 * through a client obtained per account and region.
 */
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Amazon;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net;
using Utilities;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        /// <summary>
        /// Runs one processing pass and returns true when the pass reaches its end, even if single
        /// tasks failed, because each task's errors are caught and logged inside the loop. It
        /// returns false only when something outside that per-task handling throws. When no
        /// PortalConfiguration row exists it returns true and changes nothing. All work shares one
        /// DbContext, so each SaveChanges call flushes every pending change, not only those of the
        /// current task.
        /// </summary>
        public async Task<bool> CheckTasks()
        {
            try
            {
                // The context comes from the factory for this pass and is disposed at its end, so
                // entities loaded here are not tracked across calls.
                using (var db = _contextFactory.CreateDbContext())
                {
                    // Only the first configuration row is read; its retention period, forest flag,
                    // default OU and AD credentials drive the rest of the pass.
                    var settings = await db.PortalConfiguration.FirstOrDefaultAsync();
                    if (settings == null)
                    {
                        return true;
                    }
                    // Statistics retention: with RetentionDays set to 30, the cutoff is the
                    // current local time minus 30 days, and every Stats row whose Updatetime is at
                    // or before that cutoff is loaded and removed. A null RetentionDays keeps all
                    // rows.
                    if (settings.RetentionDays != null)
                    {
                        var deletedDate = DateTime.Now.AddDays(Convert.ToDouble(settings.RetentionDays) * -1);
                        var influx = await db.Stats.Where(x => x.Updatetime <= deletedDate).ToListAsync();
                        db.Stats.RemoveRange(influx);
                        await db.SaveChangesAsync();
                    }
                    // Tasks marked Completed on an earlier pass are deleted here, before new work
                    // starts. A task finished during this pass, together with its message,
                    // therefore stays readable until the next call.
                    var deleteTasks = await db.PortalTasks.Where(x => x.Completed == true).ToListAsync();
                    db.PortalTasks.RemoveRange(deleteTasks);
                    await db.SaveChangesAsync();
                    var ldapPath = settings.DefaultUserOU;
                    var netbios = settings.NetBiosName;
                    var forest = settings.Forest;
                    // Only open tasks are processed, in whatever order the query returns them,
                    // since no ordering is applied.
                    var tasks = await db.PortalTasks.Where(x => x.Completed == false).ToListAsync();
                    _amazonCoreService.WriteToFile("AS 7485 " + tasks.Count + " Tasks To Process " + DateTime.Now.ToString());
                    // Each task is handled inside its own try block, so one failing task does not
                    // stop the others.
                    foreach (var task in tasks)
                    {
                        try
                        {
                            // Every stage except scheduled termination (Step 601) is gated on the
                            // task's AWS account being AD-integrated; for other accounts only Step
                            // 601 can advance.
                            var account = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == task.Account);
                            if (account.ADIntegrated)
                            {
                                // The directory's service account supplies the NetBIOS domain and
                                // the credentials used for every AD call made for this task.
                                var directoryAccount = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == task.DirectoryId);
                                var domain = directoryAccount.NetBios;
                                var admin = directoryAccount.Account;
                                var password = directoryAccount.PasswordDecrypted;
                                // Step 0 with CreateUser creates the AD account. A successful
                                // creation moves the task to Step 2 and then to Step 3, which the
                                // checks below pick up in the same pass.
                                if (task.Step == 0 && task.CreateUser)
                                {
                                    var newUsername = domain + "\\" + task.UserName;
                                    // This domain-wide context, bound with the service account,
                                    // serves the existence check, the source-user lookup and the
                                    // re-read of a copied user.
                                    PrincipalContext taskPrincipalContext = new PrincipalContext(ContextType.Domain, domain, admin, password);
                                    // In a forest configuration the default OU for new users comes
                                    // from the directory account's DefaultOu instead of the portal
                                    // setting.
                                    if (forest)
                                    {
                                        domain = directoryAccount.NetBios;
                                        admin = directoryAccount.Account;
                                        password = directoryAccount.PasswordDecrypted;
                                        taskPrincipalContext = new PrincipalContext(ContextType.Domain, domain, admin, password);
                                        ldapPath = directoryAccount.DefaultOu;
                                        netbios = directoryAccount.NetBios;
                                    }
                                    try
                                    {
                                        // If the username is already taken, the task is closed
                                        // with the message New Username Exists and no account is
                                        // created.
                                        var verify = UserPrincipal.FindByIdentity(taskPrincipalContext, newUsername);
                                        _amazonCoreService.WriteToFile("Check Username " + newUsername + " " + DateTime.Now.ToString());
                                        if (verify != null)
                                        {
                                            task.message = "New Username Exists";
                                            task.Completed = true;
                                            task.UpdateTime = DateTime.Now;
                                            _amazonCoreService.WriteToFile("Create User " + newUsername + " Failed - Already Exists " + DateTime.Now.ToString());
                                            db.SaveChanges();
                                            continue;
                                        }
                                    }
                                    catch
                                    {
                                        // Any failure of the lookup itself is treated as an AD
                                        // connection problem. The task is left open at Step 0 and
                                        // retried on the next pass, and this line is logged each
                                        // time.
                                        _amazonCoreService.WriteToFile("Error Connecting to AD, Check DNS and Service Account " + DateTime.Now.ToString());
                                        continue;
                                    }
                                    // CopyUser creates the account beside an existing user and
                                    // copies that user's groups, home drive, company and
                                    // department. Otherwise the account is built from the task's
                                    // own fields in a chosen OU.
                                    if (task.CopyUser)
                                    {
                                        // The source account is looked up in the same DOMAIN\name
                                        // form as the new user.
                                        var userToCopy = domain + "\\" + task.UserToCopy;
                                        var sourceUser = UserPrincipal.FindByIdentity(taskPrincipalContext, userToCopy);
                                        // If the source user cannot be found, the task stays open
                                        // at Step 0 and is retried on every pass until the source
                                        // exists.
                                        if (sourceUser == null)
                                        {
                                            _amazonCoreService.WriteToFile("Source Account " + task.UserToCopy + " Not found " + DateTime.Now.ToString());
                                            continue;
                                        }
                                        else
                                        {
                                            // The underlying DirectoryEntry supplies the source
                                            // user's relative name, which is needed to derive its
                                            // OU.
                                            var sourceUserDetails = sourceUser.GetUnderlyingObject() as DirectoryEntry;
                                            // The new user's container is the source user's
                                            // distinguished name with its own relative name
                                            // removed. For example, CN=Jane
                                            // Doe,OU=Sales,DC=corp,DC=local with the entry name
                                            // CN=Jane Doe gives OU=Sales,DC=corp,DC=local, so the
                                            // copy lands in the same OU.
                                            var newUserOU = (string)sourceUser.DistinguishedName.Replace(sourceUserDetails.Name + ",", "");
                                            var taskPassword = task.Password;
                                            // This context is rooted at that OU, which is where
                                            // UserPrincipal.Save places the new object.
                                            PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, domain, newUserOU, admin, password);
                                            var samAccountName = principalContext.UserName;

                                            // The account is created enabled, with the task's
                                            // password. Name becomes the object's CN, built as
                                            // first name, space, surname, so two people with the
                                            // same name in one OU collide. Null given names,
                                            // surnames and email addresses become empty strings
                                            // here.
                                            UserPrincipal newUser = new UserPrincipal(principalContext, task.UserName, taskPassword, true)
                                            {
                                                UserPrincipalName = task.UserName,
                                                Name = task.FirstName + " " + task.Surname,

                                                GivenName = task.FirstName ?? string.Empty,
                                                Surname = task.Surname ?? string.Empty,
                                                DisplayName = task.FirstName + " " + task.Surname,
                                                EmailAddress = task.Email ?? string.Empty,
                                                HomeDrive = sourceUser.HomeDrive ?? null,
                                                SamAccountName = task.UserName,
                                                Enabled = true
                                            };
                                            try
                                            {
                                                // Saving creates the AD object; from this point the
                                                // account exists even if later steps fail.
                                                newUser.Save();
                                                _loggingService.CreateAudit("Service", $"User Created from Task", null, task.UserName);
                                                // Step 2 and UserCreated are saved before groups and
                                                // attributes are copied. If a later call throws, the
                                                // catch closes the task with Step 2 recorded, which
                                                // shows the account was made but not finished.
                                                task.Step = 2;
                                                task.UserCreated = true;
                                                task.UpdateTime = DateTime.Now;
                                                await db.SaveChangesAsync();
                                                _amazonCoreService.WriteToFile("Create User " + newUsername + " Success " + DateTime.Now.ToString());
                                                // Blocks the thread for five seconds between
                                                // creating the account and adding it to groups and
                                                // re-reading it. The wait is synchronous and repeats
                                                // for every user created in the pass.
                                                Thread.Sleep(5000);
                                                // Each of the source user's groups is updated
                                                // separately and any failure is ignored, so one
                                                // group that cannot be changed neither stops the
                                                // rest nor fails the task.
                                                foreach (GroupPrincipal grp in sourceUser.GetGroups())
                                                {
                                                    try
                                                    {
                                                        grp.Members.Add(newUser);
                                                        grp.Save();
                                                    }
                                                    catch { }
                                                }
                                                // The new account is re-read through UserPrincipalEx
                                                // so Company and Department can be set. A value is
                                                // copied only when the source has a non-empty one;
                                                // otherwise the attribute is left untouched.
                                                var extUser = UserPrincipalEx.FindByIdentity(taskPrincipalContext, task.UserName);
                                                if (!string.IsNullOrEmpty(sourceUser.GetProperty("company")))
                                                {
                                                    extUser.Company = sourceUser.GetProperty("company");
                                                }
                                                if (!string.IsNullOrEmpty(sourceUser.GetProperty("department")))
                                                {
                                                    extUser.Department = sourceUser.GetProperty("department");
                                                }
                                                // Saving the extended principal writes the copied
                                                // attributes. An error here is caught below and
                                                // closes the task, although the account and its
                                                // group memberships already exist.
                                                extUser.Save();
                                                // Step 3 marks the account as finished, which lets
                                                // the stage checks below continue this task in the
                                                // same pass.
                                                task.Step = 3;
                                                task.UpdateTime = DateTime.Now;
                                                await db.SaveChangesAsync();
                                            }
                                            catch (Exception ex)
                                            {
                                                // Any failure after the UserPrincipal was built
                                                // closes the task with the full exception text, and
                                                // the task is not retried.
                                                task.Completed = true;
                                                task.message = ex.ToString();
                                                task.UpdateTime = DateTime.Now;
                                                await db.SaveChangesAsync();
                                                _amazonCoreService.WriteToFile("Create User " + newUsername + " Failed " + DateTime.Now.ToString());
                                                continue;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without a source user, the OU is the default one (the
                                        // portal setting, or the directory account's OU in a
                                        // forest) unless the task names one in CreateOU. That
                                        // value is trimmed and used instead.
                                        var newUserOU = ldapPath;
                                        if (!string.IsNullOrEmpty(task.CreateOU))
                                        {
                                            newUserOU = task.CreateOU.Trim();
                                        }
                                        // This context is rooted at the chosen OU, so the saved
                                        // account is created there.
                                        PrincipalContext newUserContext = new PrincipalContext(ContextType.Domain, domain, newUserOU, admin, password);
                                        // Unlike the copy branch, the names and email address are
                                        // passed without replacing nulls.
                                        UserPrincipal newUser = new UserPrincipal(newUserContext, task.UserName, task.Password, true)
                                        {
                                            UserPrincipalName = task.UserName,
                                            Name = task.FirstName + " " + task.Surname,
                                            GivenName = task.FirstName,
                                            Surname = task.Surname,
                                            DisplayName = task.FirstName + " " + task.Surname,
                                            EmailAddress = task.Email,
                                            SamAccountName = task.UserName,
                                            Enabled = true
                                        };
                                        try
                                        {
                                            newUser.Save();
                                            _loggingService.CreateAudit("Service", $"User Created from Task", null, task.UserName);

                                            // Follows the same Step 2 then Step 3 progression as
                                            // the copy branch, with the five-second pause before
                                            // re-reading the account to set Company and Department
                                            // from the task.
                                            task.Step = 2;
                                            task.UserCreated = true;
                                            task.UpdateTime = DateTime.Now;
                                            await db.SaveChangesAsync();
                                            System.Threading.Thread.Sleep(5000);
                                            // The account is looked up within the OU-scoped
                                            // context it was created in.
                                            var extUser = UserPrincipalEx.FindByIdentity(newUserContext, task.UserName);
                                            if (!string.IsNullOrEmpty(task.Company))
                                            {
                                                extUser.Company = task.Company;
                                            }
                                            if (!string.IsNullOrEmpty(task.Department))
                                            {
                                                extUser.Department = task.Department;
                                            }
                                            extUser.Save();
                                            task.Step = 3;
                                            task.UpdateTime = DateTime.Now;
                                            await db.SaveChangesAsync();
                                        }
                                        catch (Exception exception)
                                        {
                                            // An existing object with the same CN in the target OU
                                            // is reported with this text. The task then records
                                            // Display Name Exists, because Name, the CN, is built
                                            // from the same first name and surname as the display
                                            // name. Other errors keep the full exception text, and
                                            // in either case the task is closed.
                                            if (exception.Message.Contains("The object already exists"))
                                            {
                                                _amazonCoreService.WriteToFile("Error the name already exists, try adding a middle intial or append a number to the surname for  " + task.UserName + " " + DateTime.Now.ToString());
                                                task.message = "Display Name Exists";
                                            }
                                            else
                                            {
                                                _amazonCoreService.WriteToFile("Error " + exception.Message + " " + DateTime.Now.ToString());
                                                task.message = exception.ToString();
                                            }
                                            task.Completed = true;
                                            task.UpdateTime = DateTime.Now;
                                            await db.SaveChangesAsync();
                                            continue;
                                        }
                                    }
                                }

                                // A task that only creates a user is finished once the account
                                // reaches Step 3, so a new user-only task completes in the same
                                // pass that created it.
                                if (task.Step == 3 && task.UserCreated && !task.CreateWorkpace)
                                {
                                    task.Completed = true;
                                    task.UpdateTime = DateTime.Now;
                                    await db.SaveChangesAsync();
                                    _amazonCoreService.WriteToFile( "Created User " + task.UserName + " " + DateTime.Now.ToString());
                                    continue;
                                }

                                // WorkSpace creation runs once per task. It needs Step 3, a
                                // created user, the CreateWorkpace flag and no WorkSpace id
                                // recorded yet.
                                if (task.Step == 3 && task.UserCreated && task.CreateWorkpace && task.workspaceid == null)
                                {
                                    // The directory row gives the region for the client and the
                                    // registration code stored on the local WorkSpace record.
                                    var directory = await db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefaultAsync();
                                    var bundle = await db.Bundles.Where(x => x.BundleId == task.BundleId).FirstOrDefaultAsync();
                                    // An unknown bundle leaves the task open at Step 3. It is
                                    // checked again, and a new audit entry is written, on every
                                    // pass.
                                    if (bundle == null)
                                    {
                                        _loggingService.CreateAudit("Service", "Bundle Name invalid", null, task.UserName);
                                        continue;
                                    }
                                    // The client is obtained for the task's AWS account and the
                                    // directory's region.
                                    AmazonWorkSpacesClient taskClient = await GetWorkSpaceClient(task.Account, directory.DirectoryRegion);
                                    var workspaceProperties = new WorkspaceProperties
                                    {
                                        RunningMode = task.RunningMode,
                                    };
                                    var registrationRequests = new List<WorkspaceRequest>();
                                    // If either volume is to be encrypted, both flags are passed
                                    // as set on the task, and the key is the AWS-managed KMS alias
                                    // for WorkSpaces. Otherwise the request carries no encryption
                                    // settings.
                                    if (task.EncryptRoot || task.EncryptUser)
                                    {
                                        var registrationRequest = new WorkspaceRequest
                                        {
                                            BundleId = task.BundleId,
                                            DirectoryId = task.DirectoryId,
                                            UserName = task.UserName,
                                            WorkspaceProperties = workspaceProperties,
                                            RootVolumeEncryptionEnabled = task.EncryptRoot,
                                            UserVolumeEncryptionEnabled = task.EncryptUser,
                                            VolumeEncryptionKey= "alias/aws/workspaces"
                                        };
                                        registrationRequests.Add(registrationRequest);
                                    }
                                    else
                                    {
                                        var registrationRequest = new WorkspaceRequest
                                        {
                                            BundleId = task.BundleId,
                                            DirectoryId = task.DirectoryId,
                                            UserName = task.UserName,
                                            WorkspaceProperties = workspaceProperties,
                                        };
                                        registrationRequests.Add(registrationRequest);
                                    }
                                    // Exactly one request is sent per task, so the first pending
                                    // entry and the first failed entry of the response both belong
                                    // to it.
                                    var createRequest = new CreateWorkspacesRequest()
                                    {
                                        Workspaces = registrationRequests
                                    };
                                    try
                                    {
                                        var results = await taskClient.CreateWorkspacesAsync(createRequest);

                                        // The new WorkSpace id is stored on the task before the
                                        // failure check runs.
                                        _loggingService.CreateAudit("Service", $"WorkSpace Created from Task", results.PendingRequests.FirstOrDefault().WorkspaceId, task.UserName);
                                        task.workspaceid = results.PendingRequests.FirstOrDefault().WorkspaceId;
                                        // A rejected request closes the task with the AWS error
                                        // message, and Step stays at 3.
                                        if (results.FailedRequests.Count >= 1)
                                        {
                                            var failedRequest = results.FailedRequests.FirstOrDefault();
                                            task.message = failedRequest.ErrorMessage;
                                            task.Completed = true;
                                            _amazonCoreService.WriteToFile("New WorkSpace Create Failed " + DateTime.Now.ToString());
                                        }
                                        else
                                        {
                                            // A local DirectoryWorkspace row is added with State
                                            // Pending only if none exists for this id. The
                                            // bundle's compute type fills both OriginalType and
                                            // ComputeTypeName.
                                            var workSpace = await db.DirectoryWorkspaces.Where(x => x.WorkSpId == task.workspaceid).FirstOrDefaultAsync();
                                            if (workSpace == null)
                                            {
                                                workSpace = new DirectoryWorkspace
                                                {
                                                    WorkSpId = task.workspaceid,
                                                    Username = task.UserName,
                                                    Region = directory.DirectoryRegion,
                                                    DirectoryId = task.DirectoryId,
                                                    State = "Pending",
                                                    BundleId = task.BundleId,
                                                    OriginalType = bundle.ComputeType,
                                                    RegCode = directory.DirectoryCode,
                                                    RunningMode = task.RunningMode,
                                                    ComputeTypeName = bundle.ComputeType,
                                                    Updatetime = DateTime.Now,
                                                    Account = account.AccountId,

                                                };
                                                db.DirectoryWorkspaces.Add(workSpace);
                                                // Saving here assigns the row's
                                                // DirectoryWorkspaceId, which the local tag rows
                                                // below refer to.
                                                await db.SaveChangesAsync();
                                            }
                                            // Tags queued for this task are applied to the new
                                            // WorkSpace in one CreateTags call, which is waited on
                                            // synchronously.
                                            var tags = db.TaskTags.Where(x => x.TaskId == task.Id).ToList();
                                            if (tags.Count > 0)
                                            {
                                                List<Tag> tagList = new List<Tag>();
                                                foreach (var tag in tags)
                                                {
                                                    var nameTag = new Tag
                                                    {
                                                        Key = tag.TagName,
                                                        Value = tag.TagValue
                                                    };
                                                    tagList.Add(nameTag);
                                                }
                                                CreateTagsRequest tagsRequest = new CreateTagsRequest()
                                                {
                                                    ResourceId = task.workspaceid,
                                                    Tags = tagList
                                                };
                                                var tagAdd = taskClient.CreateTagsAsync(tagsRequest).GetAwaiter().GetResult();
                                                // The tags are copied into the local Tags table only
                                                // after AWS answers 200 OK. Any error while saving
                                                // them is ignored, so AWS may hold tags that the
                                                // portal does not.
                                                if (tagAdd.HttpStatusCode == HttpStatusCode.OK)
                                                {
                                                    try
                                                    {

                                                        var portalTags = new List<PortalTag>();
                                                        foreach (var tag in tags)
                                                        {
                                                            var portalTag = new PortalTag
                                                            {
                                                                DirectoryWorkspaceId = workSpace.DirectoryWorkspaceId,
                                                                TagName = tag.TagName,
                                                                TagValue = tag.TagValue
                                                            };
                                                            portalTags.Add(portalTag);
                                                        }
                                                        db.Tags.AddRange(portalTags);
                                                        db.SaveChanges();
                                                    }
                                                    catch { }
                                                }
                                            }

                                            // Step 4 with WorkSpaceCreated hands the task to the
                                            // readiness checks below.
                                            task.UpdateTime = DateTime.Now;
                                            task.WorkSpaceCreated = true;
                                            task.Step = 4;
                                            await db.SaveChangesAsync();
                                            _amazonCoreService.WriteToFile("New WorkSpace Create " + task.workspaceid + " " + DateTime.Now.ToString());
                                        }
                                       
                                    }
                                    catch (Exception exception)
                                    {
                                        // An exception from the create or tag calls closes the
                                        // task with the exception text.
                                        task.message = exception.ToString();
                                        task.Completed = true;
                                        task.UpdateTime = DateTime.Now;
                                        await db.SaveChangesAsync();
                                        _amazonCoreService.WriteToFile("New WorkSpace Create Failed " + DateTime.Now.ToString());
                                    }
                                }
                                // A Step 3 task that already has a WorkSpace id skips creation and
                                // moves straight to Step 4.
                                if (task.Step == 3 && task.UserCreated && task.CreateWorkpace && task.workspaceid != null)
                                {
                                    task.WorkSpaceCreated = true;
                                    task.Step = 4;
                                    await db.SaveChangesAsync();
                                }
                                // Step 4 for a WorkSpace given to an existing user (CreateUser
                                // false). Once GetWorkSpaceReady reports the WorkSpace ready, the
                                // notification is sent and the task is closed.
                                if (task.Step == 4 && !task.Completed && !task.CreateUser && task.CreateWorkpace && task.WorkSpaceCreated)
                                {
                                    _amazonCoreService.WriteToFile("AS 7840 Checking if new WorkSpace Created " + task.workspaceid + " " + DateTime.Now.ToString());
                                    if (!string.IsNullOrEmpty(task.workspaceid))
                                    {
                                        // The directory's region is used for the readiness check,
                                        // and its registration code goes into the email.
                                        var directory = db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefault();
                                        if (await GetWorkSpaceReady(task.workspaceid, task.Account, directory.DirectoryRegion))
                                        {
                                            // The initiator is notified only when the address
                                            // contains an @, and the result of that send is not
                                            // checked.
                                            if (!string.IsNullOrEmpty(task.InitiatorEmail) && task.InitiatorEmail.Contains("@"))
                                            {
                                                SendWorkSpaceCreated(task.InitiatorEmail, task.UserName, directory.DirectoryCode, task.workspaceid);
                                            }
                                            // Only the user's email decides completion. If it
                                            // fails, the task stays at Step 4 and both emails are
                                            // tried again on the next pass.
                                            if (SendWorkSpaceCreated(task.Email, task.UserName, directory.DirectoryCode, task.workspaceid))
                                            {
                                                _loggingService.CreateAudit("Service", $"Task complete, WorkSpace Created and email sent to " + task.Email, task.workspaceid, task.UserName);
                                                task.WorkSpaceCreated = true;
                                                task.EmailSent = true;
                                                task.Completed = true;
                                                task.UpdateTime = DateTime.Now;
                                                db.SaveChanges();
                                            }
                                            else
                                            {
                                                _loggingService.CreateAudit("Service", "Send email failed " + task.Email, task.workspaceid, "System", "AmazonWorkspaceService", "CheckTasks");
                                            }
                                        }
                                        else
                                        {
                                            // The WorkSpace is not ready yet, so the task stays at
                                            // Step 4 and is polled again on the next call.
                                            _amazonCoreService.WriteToFile("AS 7861 Unable to complete step 4, WorkSpace status is not available yet " + DateTime.Now.ToString());
                                        }
                                    }
                                }
                                // Step 4 for a newly created user. When the WorkSpace is ready,
                                // SendEmail sends the registration details, including the task's
                                // password, to the initiator (when the address has an @) and to
                                // the user. The task then closes, because no result from SendEmail
                                // is read.
                                if (task.Step == 4 && task.CreateUser && task.UserCreated && !task.Completed && task.WorkSpaceCreated && task.CreateWorkpace && !string.IsNullOrEmpty(task.workspaceid))
                                {
                                    var directory = db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefault();
                                    if (await GetWorkSpaceReady(task.workspaceid, task.Account, directory.DirectoryRegion))
                                    {
                                        var workSpaceDir = db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefault();
                                        if (!string.IsNullOrEmpty(task.InitiatorEmail) && task.InitiatorEmail.Contains("@"))
                                        {
                                            _amazonCoreService.SendEmail(task.InitiatorEmail, task.UserName, task.DirectoryId,task.Password, workSpaceDir.DirectoryCode);
                                        }
                                        _amazonCoreService.SendEmail(task.Email, task.UserName, task.DirectoryId, task.Password, workSpaceDir.DirectoryCode);
                                        task.WorkSpaceCreated = true;
                                        task.EmailSent = true;
                                        task.Completed = true;
                                        task.UpdateTime = DateTime.Now;
                                        db.SaveChanges();
                                        _loggingService.CreateAudit("Service", $"Task complete, WorkSpace created", task.workspaceid, task.UserName);
                                    }
                                    else
                                    {
                                        // If the WorkSpace is not ready, the task stays at Step 4
                                        // for the next pass.
                                        _amazonCoreService.WriteToFile("Unable to complete step 4.2, WorkSpace not found " + DateTime.Now.ToString());
                                    }
                                }

                                // Step 100 follows a rebuild. The WorkSpace is described and its
                                // current computer name compared with originalcomputername; a
                                // changed name means the old computer object is removed from AD.
                                if (task.Step == 100 && !task.Completed)
                                {
                                    var directory = await db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefaultAsync();
                                    // The client lookup and the describe call in this step are
                                    // waited on synchronously.
                                    var taskClient = GetWorkSpaceClient(task.Account, directory.DirectoryRegion).GetAwaiter();
                                    var client = taskClient.GetResult();
                                    var workspaceIds = new List<string>();
                                    workspaceIds.Add(task.workspaceid);
                                    // The describe request names only this task's WorkSpace id, so
                                    // the first WorkSpace returned is the one checked.
                                    var getRequest = new DescribeWorkspacesRequest();
                                    getRequest.WorkspaceIds = workspaceIds;
                                    try
                                    {
                                        var results = client.DescribeWorkspacesAsync(getRequest).GetAwaiter().GetResult();
                                        var computerName = results.Workspaces.FirstOrDefault();
                                        if (computerName.ComputerName != task.originalcomputername)
                                        {
                                            // Forest setups delete through the directory account's
                                            // domain and credentials; other setups use the
                                            // portal's own FQDN and AD credentials.
                                            if (settings.Forest)
                                            {
                                                try
                                                {
                                                    var acct = db.AWSAccounts.FirstOrDefault(x => x.AccountId == task.Account);

                                                    if (acct?.ADIntegrated ?? false)
                                                    {
                                                        // The credentials are first validated as stored. If
                                                        // that fails, the name is retried without its domain
                                                        // prefix; for example, CORP\svc-ws becomes svc-ws. A
                                                        // second failure is audited, but the lookup still
                                                        // goes ahead with that context.
                                                        var pc = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);
                                                        if (!pc.ValidateCredentials(directoryAccount.Account, directoryAccount.PasswordDecrypted))
                                                        {
                                                            var justUsername = directoryAccount.Account.Split('\\').Last();
                                                            pc = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, justUsername, directoryAccount.PasswordDecrypted);
                                                            if (!pc.ValidateCredentials(justUsername, directoryAccount.PasswordDecrypted))
                                                            {
                                                                _loggingService.CreateAudit("Service", "User not validated to delete computer object " + justUsername,null,directoryAccount.Account);
                                                            }
                                                        }
                                                        // The old computer object is deleted only if it is
                                                        // found; a missing object is not treated as an
                                                        // error.
                                                        var principal = ComputerPrincipal.FindByIdentity(pc, task.originalcomputername);
                                                        if (principal != null)
                                                        {
                                                            principal.Delete();
                                                            principal.Dispose();
                                                            _amazonCoreService.WriteToFile("Deleting Computer Object after rebuild " + task.originalcomputername);
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Deletion errors are audited and logged but do not
                                                    // keep the task open.
                                                    _loggingService.CreateAudit("Service", $"Unable to delete computer object {task.originalcomputername} ({ex.Message})", task.originalcomputername, "Rebuild");
                                                    _amazonCoreService.WriteToFile("Error Deleting Computer Object AS7033 " + task.originalcomputername + " " + ex.Message);
                                                }
                                            }
                                            else
                                            {
                                                try
                                                {

                                                    // Uses the same validate-then-strip-prefix fallback
                                                    // as the forest branch, with the AD account from the
                                                    // portal settings.
                                                    var pc = new PrincipalContext(ContextType.Domain, settings.FQDN, settings.ADUser, settings.ADPwdDecrypted);
                                                    if (!pc.ValidateCredentials(settings.ADUser, settings.ADPwdDecrypted))
                                                    {
                                                        var justUsername = settings.ADUser.Split('\\').Last();
                                                        pc = new PrincipalContext(ContextType.Domain, settings.FQDN, justUsername, settings.ADPwdDecrypted);
                                                        if (!pc.ValidateCredentials(justUsername, settings.ADPwdDecrypted))
                                                        {
                                                            _loggingService.CreateAudit("Service", "User not validated to delete computer object " + justUsername,null, settings.ADUser);
                                                        }
                                                    }
                                                    // As in the forest branch, the object is deleted
                                                    // only when it is found.
                                                    ComputerPrincipal principal = ComputerPrincipal.FindByIdentity(pc, task.originalcomputername);
                                                    if (principal != null)
                                                    {
                                                        principal.Delete();
                                                        principal.Dispose();
                                                        _amazonCoreService.WriteToFile("Deleting Computer Object after rebuild " + task.originalcomputername);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    _loggingService.CreateAudit("Service", $"Unable to delete computer object ({ex.Message})", task.originalcomputername, "Rebuild");
                                                    _amazonCoreService.WriteToFile("Error Deleting Computer Object AS7056 " + task.originalcomputername + " " + ex.Message);
                                                }
                                            }
                                            // The task is closed with this message whether the
                                            // deletion ran, found nothing or threw.
                                            task.message = "old computer object removed, " + task.originalcomputername;
                                            task.Completed = true;
                                            task.UpdateTime = DateTime.Now;
                                            await db.SaveChangesAsync();
                                            continue;
                                        }
                                        else
                                        {
                                            // Matching names mean there is no old object to
                                            // remove, so the task is simply closed.
                                            task.Completed = true;
                                            task.UpdateTime = DateTime.Now;
                                            await db.SaveChangesAsync();
                                            continue;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed describe call or any other exception in this
                                        // step leaves the task open at Step 100 with the error
                                        // text, to be retried on the next pass.
                                        task.message = ex.Message;
                                        task.Completed = false;
                                        task.UpdateTime = DateTime.Now;
                                        await db.SaveChangesAsync();
                                        _amazonCoreService.WriteToFile("Task Not Completed " + ex.Message + " " + DateTime.Now.ToString());
                                        continue;
                                    }
                                }
                                // Step 200 reboots the WorkSpace through RebootWorkspace, which
                                // takes the local WorkSpaceDirectoryId rather than the AWS
                                // WorkSpace id.
                                if (task.Step == 200 && !task.Completed)
                                {
                                    var directory = await db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefaultAsync();
                                    var taskClient = await GetWorkSpaceClient(task.Account, directory.DirectoryRegion);
                                    var workspaceIds = new List<string>();
                                    workspaceIds.Add(task.workspaceid);
                                    var getRequest = new DescribeWorkspacesRequest();
                                    getRequest.WorkspaceIds = workspaceIds;
                                    try
                                    {
                                        // Value throws when WorkSpaceDirectoryId is null. That
                                        // error, like any reboot failure, is caught below,
                                        // recorded on the task and retried on the next pass.
                                        var workspaceId = task.WorkSpaceDirectoryId.Value;
                                        await RebootWorkspace(workspaceId);
                                        task.Completed = true;
                                        task.UpdateTime = DateTime.Now;
                                        db.SaveChanges();
                                    }
                                    catch (Exception ex)
                                    {
                                        task.message = ex.Message;
                                        task.Completed = false;
                                        task.UpdateTime = DateTime.Now;
                                        db.SaveChanges();
                                    }
                                }
                            }
                            // Step 601 is a scheduled termination. It waits until ActionDateTime,
                            // compared with local time, has passed, then terminates through
                            // TerminateWorkspace with the local WorkSpaceDirectoryId and the
                            // reason Task.
                            if (task.Step == 601 && !task.Completed && task.ActionDateTime <= DateTime.Now)
                            {
                                try
                                {
                                    var workspaceId = task.WorkSpaceDirectoryId.Value;
                                    await TerminateWorkspace(workspaceId, "Task");
                                    _amazonCoreService.WriteToFile("AS7626 WorkSpace Terminated from Scheduled Termination " + task.workspaceid + DateTime.Now.ToString());
                                    task.Completed = true;
                                    task.UpdateTime = DateTime.Now;
                                    task.message = "Scheduled termination completed";
                                    await db.SaveChangesAsync();
                                }
                                catch (Exception exception)
                                {
                                    // A failed termination keeps the task open with the error
                                    // message, so it is tried again on each pass.
                                    task.message = exception.Message;
                                    task.Completed = false;
                                    task.UpdateTime = DateTime.Now;
                                    await db.SaveChangesAsync();
                                    _amazonCoreService.WriteToFile("AS7626 WorkSpace Termination from Scheduled Termination failed " + task.workspaceid + " " + exception.Message + " " + DateTime.Now.ToString());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions not handled inside a stage land here. They are logged
                            // with the task's WorkSpace id, and the task keeps whatever state was
                            // last saved, so it is retried unless it was already closed.
                            _amazonCoreService.WriteToFile("AS10091 " + task.workspaceid + " " + ex.Message + " " + DateTime.Now.ToString());
                        }
                    }
                }
                // Reached after every open task has been tried, whatever the individual outcomes.
                _amazonCoreService.WriteToFile("Check Tasks Completed " + DateTime.Now.ToString());
                return true;
            }
            catch (Exception ex)
            {
                // Failures outside the per-task handling, such as errors in the cleanup deletes,
                // end the pass early and make the method return false.
                _amazonCoreService.WriteToFile("Check Tasks Exception " + ex.ToString() + DateTime.Now.ToString());
                return false;
            }


        }
    }
}
