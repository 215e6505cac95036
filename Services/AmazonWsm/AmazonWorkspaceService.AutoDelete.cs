/*
 * Finds WorkSpaces whose users have not connected within a set number of days. It warns each user
 * by templated email, records a Step 600 PortalTask with a termination date, and later terminates
 * the workspace once that date arrives. AutoDeleteWorkSpaces is the entry point: it first runs
 * DisableWorkSpaces, which re-checks open Step 600 tasks and then schedules new ones, and only
 * afterwards collects the due tasks and passes each to TerminateWorkspace. Day counts come from
 * the first PortalConfiguration row, overridden per workspace by its AutoProvision profile when
 * that profile sets both AutoDeleteDays and AutoDeleteSafetyDays. The PortalTasks rows are the
 * state carried from one run to the next.
 */
using System.Net.Mail;
using Amazon;
using Amazon.CostExplorer;
using Amazon.KeyManagementService;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpacesWeb;
using Amazon.WorkSpacesWeb.Model;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Requests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utilities;
using CreateKeyRequest = Amazon.KeyManagementService.Model.CreateKeyRequest;
using Tag = Amazon.WorkSpaces.Model.Tag;

namespace Services.AmazonWsm;

public partial class AmazonWorkspaceService : IAmazonWorkspaceService
{
    /// <summary>
    /// The auto-delete job: DisableWorkSpaces re-checks and schedules the Step 600 tasks, then each
    /// open task whose ActionDateTime (scheduling day plus safety days) has come is carried out
    /// through TerminateWorkspace. With AutoDeleteSimulate on, it is only audited and logged.
    /// </summary>
    public async Task AutoDeleteWorkSpaces()
    {
        // DisableWorkSpaces catches all of its own exceptions, so the termination pass below
        // always runs after it. When auto delete is switched off, that call has already deleted
        // every Step 600 task, so nothing is due here.
        await DisableWorkSpaces();
        try
        {
            await using var context = _contextFactory.CreateDbContext();
            // The simulate flag is read once per run from the first CustomSettings row and applied
            // to every due task.
            var simulate = context.CustomSettings.FirstOrDefault().AutoDeleteSimulate;
            // The due test compares against the current time, while ActionDateTime is stored at
            // midnight, so a task becomes due on the first run on or after its termination day.
            var dueTasks = context.PortalTasks.Where(x => x.Step == 600 && !x.Completed && x.ActionDateTime <= DateTime.Now).ToList();
            foreach (var task in dueTasks)
                try
                {
                    // In simulation the task is left open and unchanged, so it stays due and is
                    // audited and logged again on every later run. DisableWorkSpaces also keeps
                    // re-sending its notice while the user stays inactive.
                    if (simulate)
                    {
                        _amazonCoreService.AddAudit("AutoDelete Simulated, WorkSpace not terminated", task.workspaceid, task.UserName);
                        _amazonCoreService.WriteToFile($@"SS700 AutoDelete Simulated {task.UserName} {task.workspaceid} {DateTime.Now}");
                        continue;
                    }

                    // WorkSpaceDirectoryId is the DirectoryWorkspace key stored when
                    // DisableWorkSpaces created the task. If it is null, .Value throws and the
                    // catch below logs the task and moves on.
                    var result = await TerminateWorkspace(task.WorkSpaceDirectoryId!.Value, "AutoDelete");
                    _amazonCoreService.WriteToFile($@"SS701 AutoDelete {result} {task.UserName} {task.workspaceid} {DateTime.Now}");
                    // A terminated WorkSpace takes its tasks with it (LogDeletion); otherwise the
                    // task is closed with the reason, as the Step 601 tasks are.
                    if (result != "OK")
                    {
                        // Marking the task completed drops it from the due query, so a termination
                        // that did not return OK is not tried again.
                        task.Completed = true;
                        task.UpdateTime = DateTime.Now;
                        task.message = "AutoDelete " + result;
                        await context.SaveChangesAsync();
                    }
                }
                catch (Exception e)
                {
                    // Errors are caught per task, so one failing termination does not stop the
                    // rest of the due list.
                    _amazonCoreService.WriteToFile($@"SS702 AutoDelete Failed for Task {task.Id} {task.workspaceid} {e.Message} {DateTime.Now}");
                }
        }
        catch (Exception e)
        {
            // Reached only for failures outside the per-task loop, such as reading the settings or
            // querying the due tasks.
            await _amazonCoreService.AddErrorHandling(e.Message, "AmazonWorkspaceService", "AutoDeleteWorkSpaces", LoggingSeverity.Error, e, "System");
        }
    }

    /// <summary>
    /// Works in two passes over one context. First it re-checks every open Step 600 task. Then,
    /// when auto delete is fully configured, it finds newly inactive WorkSpaces and schedules them;
    /// otherwise it deletes every Step 600 task.
    /// </summary>
    public async Task DisableWorkSpaces()
    {
        try
        {
            // Collects the candidates from both inactivity queries below.
            var entities = new List<DirectoryWorkspace>();
            await using var context = _contextFactory.CreateDbContext();

            //Lets check which WorkSpaces to delete:
            var configuration = context.PortalConfiguration.FirstOrDefault();
            var customSettings = context.CustomSettings.FirstOrDefault();

            //Check if any Deletes are already scheduled.
            var autoDeleteTasks =
                context.PortalTasks.Where(x => x.Step == 600 && !x.Completed).ToList();
            foreach (var temp in autoDeleteTasks)
                try
                {
                    // Find looks the workspace up by primary key, which is what the task's
                    // WorkSpaceDirectoryId holds.
                    var workSpace = context.DirectoryWorkspaces.Find(temp.WorkSpaceDirectoryId);

                    //Get the Current AutoDeleteDays
                    var autoDeleteDays = configuration.AutoDeleteDays!.Value; //Default to the global setting

                    // The profile count replaces the global one only when the profile sets both
                    // values. Safety days are not needed in this pass, since the task already
                    // carries its termination date.
                    if (workSpace.ApProfileId != null)
                    {
                        //There is a profile
                        var apProfile = await context.AutoProvision.FirstOrDefaultAsync(x =>
                            x.Id == workSpace.ApProfileId.Value);

                        if (apProfile != null)
                            //There is a custom setting, check that one
                            if (apProfile.AutoDeleteDays != null && apProfile.AutoDeleteSafetyDays != null)
                                autoDeleteDays = apProfile.AutoDeleteDays.Value;
                    }

                    //Check if workspace is gone past threshold again:
                    var now = DateTime.Today;
                    var lastConnect = workSpace.LastConnect!.Value;

                    // Both sides are midnight dates, so TotalDays is a whole number of calendar
                    // days: a last connect on 1 March at 15:00, checked on 10 March, gives 9.
                    var timeDifference = now - lastConnect.Date;
                    // Extract the difference in days
                    var daysDifference = timeDifference.TotalDays;
                    var subtractedNumber = Convert.ToInt32(daysDifference);

                    // Below the threshold the user has connected since the task was made. The task
                    // is deleted rather than completed, so the second pass can schedule a fresh
                    // one if the workspace later goes idle again.
                    if (daysDifference < autoDeleteDays)
                    {
                        //Remove Task, user has logged in since
                        var task = await context.PortalTasks.FindAsync(temp.Id);

                        context.PortalTasks.Remove(task);
                        _amazonCoreService.WriteToFile(
                            $@"SS676 Auto Delete cancelled as user logged in  {workSpace.Username} {workSpace.WorkSpId} {DateTime.Now}");
                        _loggingService.CreateLog(
                            $"Auto Delete cancelled as user logged in {workSpace.Username} ({workSpace.WorkSpId})",
                            "AmazonWorkspaceService", "DisableWorkSpaces", LoggingSeverity.Information);
                        // Saving per task keeps each removal even if a later task fails.
                        await context.SaveChangesAsync();
                    }
                    else
                    {
                        //ok all still using the WorkSpace, what about user action:
                        var alternateEmail = _amazonCoreService.AlternateEmail(workSpace.Email, context);

                        // AdditionalEmails stays null, not an empty list, when no alternate
                        // address is found.
                        List<string>? additional = string.IsNullOrEmpty(alternateEmail)
                            ? null
                            : new List<string> { alternateEmail };

                        // Still inactive: the notice goes out again on every run while the task is
                        // open. It quotes the termination date stored on the task, not a newly
                        // computed one.
                        var request = new TemplatedCommunicationRequest
                        {
                            TemplateName = "DeleteScheduled",
                            ToAddress = workSpace.Email,
                            AdditionalEmails = additional,
                            TemplateValues = new Dictionary<string, string>
                            {
                                { "workspaceId", workSpace.WorkSpId },
                                { "terminationDate", temp.ActionDateTime!.Value.ToShortDateString() }
                            }
                        };

                        // The send result is ignored here; the task stays open whether or not the
                        // reminder went out.
                        await _communicationService.SendTemplatedCommunication(request);
                    }
                }
                catch (Exception e)
                {
                    // The workspace is looked up again only for the log line, and ?. lets a
                    // missing workspace still produce an entry.
                    var workSpace = context.DirectoryWorkspaces.Find(temp.WorkSpaceDirectoryId);
                    _amazonCoreService.WriteToFile(
                        $@"SS682 Delete Check Failed for Task {temp.Id} {workSpace?.Username} {workSpace?.WorkSpId} {e.Message} {DateTime.Now}");
                }

            //All AutoDelete tasks checked;

            if (configuration.AutoDelete && configuration.AutoDeleteDays != null &&
                configuration.AutoDeleteSafetyDays != null)
            {
                // The global day count is added to LastConnect, time included, and compared with
                // midnight today. With 30 days, a last connect on 1 March 10:00 gives 31 March
                // 10:00, which first falls below Today on 1 April.
                var workSpaces = context.DirectoryWorkspaces
                    .Where(x => x.Email != null && !x.SecondaryWorkSpace && x.LastConnect.HasValue &&
                                x.LastConnect.Value.AddDays(configuration.AutoDeleteDays.Value) < DateTime.Today)
                    .ToList(); //These have a registered Email we use to contact user.
                entities.AddRange(workSpaces);

                //Now check Custom Settings

                workSpaces = context.DirectoryWorkspaces
                    .Where(x => x.Email != null && !x.LastConnect.HasValue && x.CreateDate.HasValue &&
                                x.CreateDate.Value.AddDays(configuration.AutoDeleteDays.Value) < DateTime.Today)
                    .ToList(); //These have a registered Email we use to contact user.
                // Never-connected workspaces are measured from CreateDate instead. The two queries
                // cannot return the same row, since one requires LastConnect and the other
                // requires it to be absent.
                entities.AddRange(workSpaces);

                foreach (var x in entities)
                {
                    //Get the Current AutoDeleteDays
                    var autoDeleteDays = configuration.AutoDeleteDays.Value; //Default to the global setting
                    var autoDeleteSafetyDays =
                        configuration.AutoDeleteSafetyDays.Value; //Default to the global setting

                    // Any workspace with a profile id is re-tested against its own day count by a
                    // query that requires LastConnect. So never-connected workspaces from the
                    // CreateDate query are always skipped here, even when the profile is missing
                    // or sets no override.
                    if (x.ApProfileId != null)
                    {
                        //There is a profile
                        var profile = await context.AutoProvision.FirstOrDefaultAsync(y => y.Id == x.ApProfileId.Value);

                        if (profile != null)
                            //There is a custom setting, check that one
                            if (profile.AutoDeleteDays != null && profile.AutoDeleteSafetyDays != null)
                            {
                                autoDeleteDays = profile.AutoDeleteDays.Value;
                                autoDeleteSafetyDays =
                                    profile.AutoDeleteSafetyDays.Value;
                            }

                        //Check the WorkSpace against the profile's AutoDeleteDays
                        var existingRecord = context.DirectoryWorkspaces.Where(y =>
                            y.WorkSpId == x.WorkSpId && y.Email != null && !y.SecondaryWorkSpace &&
                            y.LastConnect.HasValue &&
                            y.LastConnect.Value.AddDays(autoDeleteDays) <
                            DateTime.Today).ToList(); //These have a registered Email we use to contact user.

                        // Candidates have already passed the global count, so a profile count only
                        // changes the outcome when it is larger. With a global 30 and a profile
                        // 60, a workspace idle 45 days is skipped.
                        if (!existingRecord.Any())
                            continue;
                    }

                    //Check if this Directory is SIMPLE AD
                    var directory = context.Directories.FirstOrDefault(y => y.DirectoryId == x.DirectoryId);
                    // Simple AD directories are never scheduled, nor a workspace whose directory row
                    // is missing, as its type is not known.
                    if (directory == null || directory.DirectoryType == "SIMPLE_AD") continue; //Skip This user

                    // Errors while scheduling are caught per candidate, so the loop continues with
                    // the next workspace.
                    try
                    {
                        //Check if a notification has been sent warning this is about to happen

                        var task = context.Tags.Any(y => y.DirectoryWorkspaceId == x.DirectoryWorkspaceId &&
                                                         y.TagName == "AutoDelete");

                        // An open Step 600 task means the workspace is already scheduled. This
                        // stops a second notice and a duplicate task on later runs.
                        var existing = context.PortalTasks.Any(y =>
                            y.WorkSpaceDirectoryId == x.DirectoryWorkspaceId && y.Step == 600 &&
                            y.Completed == false);

                        // A new schedule is made only when the workspace has neither an AutoDelete
                        // tag nor an open task.
                        if (!task && !existing)
                        {
                            //Send User Notification
                            var terminationDay = DateTime.Today.AddDays(autoDeleteSafetyDays);
                            // Termination falls at midnight of today plus the safety days. For
                            // example, 7 safety days from 1 June gives 8 June, which the due query
                            // in AutoDeleteWorkSpaces matches from 8 June 00:00 onward.
                            var terminationDate = terminationDay.ToShortDateString();

                            var alternateEmail = _amazonCoreService.AlternateEmail(x.Email, context);

                            List<string>? additional = string.IsNullOrEmpty(alternateEmail)
                                ? null
                                : new List<string> { alternateEmail };

                            var request = new TemplatedCommunicationRequest
                            {
                                TemplateName = "DeleteScheduled",
                                ToAddress = x.Email,
                                AdditionalEmails = additional,
                                TemplateValues = new Dictionary<string, string>
                                {
                                    { "workspaceId", x.WorkSpId },
                                    { "terminationDate", terminationDate }
                                }
                            };

                            // The task is created only after the mail is sent. A user who cannot
                            // be reached is never scheduled, and scheduling is tried again on each
                            // later run.
                            var mailSent = await _communicationService.SendTemplatedCommunication(request);

                            // With AutoDeleteAutoStop set, ChangeToAutoStop is called before the
                            // task is saved.
                            if (mailSent)
                            {
                                //Hide or Stop WorkSpace
                                if (configuration.AutoDeleteAutoStop)
                                    //Stop the WorkSpace
                                    await ChangeToAutoStop(x.DirectoryWorkspaceId);

                                //Mail Sent, create Task to delete

                                var newTask = new PortalTask
                                {
                                    Account = x.Account,
                                    ActionDateTime = terminationDay,
                                    DeleteComputerObject = true,
                                    UpdateTime = DateTime.Now,
                                    originalcomputername = x.ComputerName,
                                    DirectoryId = x.DirectoryId,
                                    Initiator = "System",
                                    message =
                                        $"AutoDelete Scheduled on {terminationDay.ToShortDateString()}",
                                    Step = 600,
                                    workspaceid = x.WorkSpId,
                                    WorkSpaceDirectoryId = x.DirectoryWorkspaceId,
                                    UserName = x.Username
                                };

                                // Step 600 with Completed left false is what the first pass, the
                                // open-task check above and the due query in AutoDeleteWorkSpaces
                                // all select on.
                                context.PortalTasks.Add(newTask);
                                await context.SaveChangesAsync();
                                var message =
                                    $@"WorkSpace Scheduled for Termination on {terminationDay.ToShortDateString()} {x.WorkSpId} {DateTime.Now}";

                                _amazonCoreService.WriteToFile(message);
                            }
                            else
                            {
                                //Cant do anything
                                _amazonCoreService.WriteToFile(
                                    @"Unable to email user to warn of Auto Delete Scheduled, Task will not be created  " +
                                    DateTime.Now);
                            }
                        }
                        else
                        {
                            // An AutoDelete tag takes priority: every Step 600 task for the
                            // workspace is removed, completed ones included. An open task with no
                            // tag leaves things as they are.
                            if (task)
                            {
                                var tag = context.PortalTasks.Where(y =>
                                    y.WorkSpaceDirectoryId == x.DirectoryWorkspaceId &&
                                    y.Step == 600);
                                context.PortalTasks.RemoveRange(tag);
                                context.SaveChanges();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The failure is written both to the file log and to the logging service
                        // with the exception, and the next candidate is processed.
                        _amazonCoreService.WriteToFile(
                            @"SS599 Error scheduling AutoDelete " + x.WorkSpId + " " + DateTime.Now);
                        _loggingService.CreateLog(e.Message, "AmazonWorkspaceService", "DisableWorkspaces",
                            LoggingSeverity.Error, e);
                    }
                }
            }
            else
            {
                //WorkSpace Deletion Disabled, remove tasks.

                var tasks = context.PortalTasks.Where(x => x.Step == 600);
                // With auto delete off, or either global day count unset, all Step 600 tasks are
                // deleted, completed ones included, so nothing scheduled earlier can come due.
                context.PortalTasks.RemoveRange(tasks);
                context.SaveChanges();
            }
        }
        catch
        {
            // Failures outside the per-item catches, such as a missing PortalConfiguration row,
            // end the pass with only a fixed log line. The exception is not rethrown, so
            // AutoDeleteWorkSpaces carries on.
            _amazonCoreService.WriteToFile(@"Error SS600 " + DateTime.Now);
        }
    }
}
