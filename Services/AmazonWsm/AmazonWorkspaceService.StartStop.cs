/*
 * Starts and stops Amazon WorkSpaces for rows in the DirectoryWorkspaces table, and builds monthly
 * usage summaries in Hours. Each start or stop first finds the row by id. It then gets a
 * WorkSpaces client for the row's account and region through GetWorkSpaceClient, sends a
 * single-item request and writes an audit entry. On success the HTTP status of the AWS response is
 * returned as a string; on failure a "Bad Request" or coded message is returned and the error goes
 * to the file log or the error handler. Some overloads use a WsmContext passed in by the caller,
 * and others create one from _contextFactory and dispose it when done. Only the reboot start
 * retries when AWS reports rate limiting, and SummaryRecord either refreshes an existing Hours row
 * or creates one, totalling the month's DorlafenHours and pricing it from WorkspaceCharges.
 */
using Amazon;
using Amazon.CostExplorer;
using Amazon.CostExplorer.Model;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpacesWeb;
using Amazon.WorkSpacesWeb.Model;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Models;
using Models.Context;
using Newtonsoft.Json;
using Services.AmazonWsm;
using System.Diagnostics;
using System.Net;
using System.Security.Principal;
using Utilities;
using Microsoft.AspNetCore.Http;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        /// <summary>
        /// Starts one workspace using the caller's context, which is neither created nor disposed
        /// here. Returns the AWS status text, such as "OK", on success. Returns "Bad Request" when
        /// the row is missing or the lookup throws, and "AS 5967 AWS API not accepting request"
        /// when the AWS call or the audit throws, after the error handler has recorded it.
        /// </summary>
        public async Task<string> StartWorkspace(int id, WsmContext db)
        {
            // Declared outside the try so the outer catch can use it in its log line; it stays
            // empty if the query itself throws.
            string wsname = "";
            try
            {
                //get ws information
                DirectoryWorkspace ws = await db.DirectoryWorkspaces
                   .FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == id);

                // Set before the null check; when no row is found it is null, so the log line
                // below carries only the numeric id.
                wsname = ws?.WorkSpId;

                if (ws == null)
                {
                    _amazonCoreService.WriteToFile("AS5725 Error Starting WorkSpace " + id + " " + wsname + " " + DateTime.Now);
                    return "Bad Request";
                }

                using WindowsIdentity wid = System.Security.Principal.WindowsIdentity.GetCurrent();

                // Errors from client creation, the AWS call or the audit land in this inner catch,
                // not the outer one.
                try
                {
                    AmazonWorkSpacesClient client = await GetWorkSpaceClient(ws.Account, ws.Region);

                    // One StartRequest per call, so each request starts exactly one workspace.
                    List<StartRequest> a = new List<StartRequest>()
                    {
                        new StartRequest()
                        {
                            WorkspaceId = ws.WorkSpId
                        }
                    };
                    //update request
                    StartWorkspacesRequest request = new StartWorkspacesRequest()
                    {
                        StartWorkspaceRequests = a
                    };

                    //make request to start workSpace
                    var response = await client.StartWorkspacesAsync(request);

                    //add to audit log
                    string username = "System";
                    // In this overload the actor is fixed as "System", with the category "Bulk
                    // Process".
                    _amazonCoreService.AddAudit("Start WorkSpace ", ws.WorkSpId, ws.Username, username, "Bulk Process", false,
                            (int)LoggingSeverity.Info);

                    return response.HttpStatusCode.ToString();
                }
                catch (Exception e)
                {
                    // Logged at Info severity, then control falls through to the coded return
                    // below instead of rethrowing.
                    await _amazonCoreService.AddErrorHandling(e.Message, "AmazonWorkspaceService",
                        "StartWorkspace", LoggingSeverity.Info, e, "System");
                }

                return "AS 5967 AWS API not accepting request";
            }
            catch (Exception e)
            {
                // Messages containing this text, as .NET null reference exceptions produce, are
                // logged with code 5975 and without the message. Every other exception is logged
                // with code 5070 and its message.
                if (e.Message.Contains("Object reference not set"))
                {
                    _amazonCoreService.WriteToFile("AS 5975 Error Starting WorkSpace " + id + " " + wsname + " " + DateTime.Now);
                }
                else
                {
                    _amazonCoreService.WriteToFile("AS 5070Error Starting WorkSpace " + id + " " + wsname + " " + e.Message + " " + DateTime.Now);
                }
                return "Bad Request";
            }
        }

        /// <summary>
        /// Same start flow as the overload above, but it opens its own context and records the
        /// given username as the actor in both the audit and the error handler.
        /// </summary>
        public async Task<string> StartWorkspace(int id, string username)
        {
            string workspaceName = "";
            try
            {
                // The context is created and disposed within this call. If creating it throws, the
                // outer catch handles it and the method returns "Bad Request".
                using (var db = _contextFactory.CreateDbContext())
                {
                    DirectoryWorkspace workspace = await db.DirectoryWorkspaces
                        .FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == id);
                    workspaceName = workspace?.WorkSpId;

                    if (workspace == null)
                    {
                        _amazonCoreService.WriteToFile("AS5725 Error Starting WorkSpace " + id + " " + workspaceName + " " + DateTime.Now);
                        return "Bad Request";
                    }

                    workspaceName = workspace.WorkSpId;

                    try
                    {
                        AmazonWorkSpacesClient client = await GetWorkSpaceClient(workspace.Account, workspace.Region);

                        List<StartRequest> a = new List<StartRequest>()
                        {
                            new StartRequest()
                            {
                                WorkspaceId = workspace.WorkSpId
                            }
                        };
                        //update request
                        StartWorkspacesRequest request = new StartWorkspacesRequest()
                        {
                            StartWorkspaceRequests = a
                        };

                        //make request to start workSpace
                        var response = await client.StartWorkspacesAsync(request);

                        //add to audit log
                        _amazonCoreService.AddAudit("Start WorkSpace ", workspace.WorkSpId, workspace.Username, username, "Bulk Process",
                            false,
                            (int)LoggingSeverity.Info);

                        return response.HttpStatusCode.ToString();
                    }
                    catch (Exception e)
                    {
                        // AWS failures here are logged and then reported the same way as a
                        // missing row.
                        await _amazonCoreService.AddErrorHandling(e.Message, "AmazonWorkspaceService",
                            "StartWorkspace", LoggingSeverity.Info, e, username);
                        return "Bad Request";
                    }
                }
            }
            catch (Exception e)
            {
                // Same message split as in the first overload, with the same codes 5975 and 5070.
                if (e.Message.Contains("Object reference not set"))
                {
                    _amazonCoreService.WriteToFile("AS 5975 Error Starting WorkSpace " + id + " " + workspaceName + " " + DateTime.Now);
                }
                else
                {
                    _amazonCoreService.WriteToFile("AS 5070Error Starting WorkSpace " + id + " " + workspaceName + " " + e.Message + " " + DateTime.Now);
                }
                return "Bad Request";
            }
        }

        /// <summary>
        /// Starts a workspace as part of an automatic reboot, retrying while AWS reports rate
        /// limiting. Attempts are counted from 1 and continue while Retries is at most MaxRetries.
        /// If MaxRetries is 3 and every call is rate limited, three calls are made, each followed
        /// by a wait, and then the "AS 5888" message is returned.
        /// </summary>
        public async Task<string> StartWorkspaceForReboot(int id)
        {
            string wsname = "";
            try
            {
                using (var db = _contextFactory.CreateDbContext())
                {
                    //get ws information
                    DirectoryWorkspace ws = db.DirectoryWorkspaces
                        .FirstOrDefault(x => x.DirectoryWorkspaceId == id);
                    // The lookup above is synchronous. A missing row returns "Bad Request" with no
                    // log line, unlike the StartWorkspace overloads.
                    if (ws == null)
                    {
                        return "Bad Request";
                    }

                    wsname = ws.WorkSpId;

                    int Retries = 1;

                    while (Retries <= MaxRetries)
                    {
                        try
                        {
                            AmazonWorkSpacesClient client = await GetWorkSpaceClient(ws.Account, ws.Region);

                            List<StartRequest> a = new List<StartRequest>()
                            {
                                new StartRequest()
                                {
                                    WorkspaceId = ws.WorkSpId
                                }
                            };
                            //update request
                            StartWorkspacesRequest request = new StartWorkspacesRequest()
                            {
                                StartWorkspaceRequests = a
                            };

                            //make request to start workSpace
                            var response = await client.StartWorkspacesAsync(request);

                            //add to audit log
                            string username = _httpContextAccessor.HttpContext?.User?.Identity?.Name;

                            // The actor comes from the current HTTP request's user when there is
                            // one. Calls made outside a request, or by an anonymous user, are
                            // audited as "System".
                            if (string.IsNullOrEmpty(username))
                            {
                                username = "System";
                            }

                            _amazonCoreService.AddAudit("Start WorkSpace to Reboot ", ws.WorkSpId, ws.Username, username, "Auto Reboot Start",
                                false,
                                (int)LoggingSeverity.Info);
                            // A successful start is also written to the file log, which the other
                            // start methods do only on failure.
                            _amazonCoreService.WriteToFile("Start WorkSpace to Reboot " + ws.WorkSpId + " " + DateTime.Now);
                            // Called only after a successful start; failed attempts leave the
                            // jitter value as it is.
                            _amazonCoreService.GetNewJitterValue();
                            Retries = 10;
                            return response.HttpStatusCode.ToString();
                        }
                        catch (Exception e)
                        {
                            // Matched on message text: only exceptions whose message contains
                            // "Rate exceeded" lead to a wait and another attempt.
                            if (e.Message.Contains("Rate exceeded"))
                            {
                                // The wait length comes from GetSleep for this attempt number and
                                // the workspace's account and region, and the wait happens before
                                // the counter moves on.
                                await Task.Delay(_amazonCoreService.GetSleep(Retries, ws.Account, ws.Region));
                                Retries++;
                            }
                            else
                            {
                                // Any other failure stops the loop at once, so no more attempts
                                // are made and the coded message below is returned.
                                _amazonCoreService.WriteToFile("AS 5966AWS API Not accepting requests " + e.Message + " " + DateTime.Now);
                                break;
                            }
                        }
                    }
                    // Reached when rate limiting outlasts MaxRetries or when another error broke
                    // the loop. The return value does not show which of the two happened.
                    return "AS 5888 AWS API not accepting request";
                }
            }
            catch (Exception e)
            {
                // Codes 5896 and 5900 separate null reference messages from other failures, such
                // as context creation or the lookup throwing.
                if (e.Message.Contains("Object reference not set"))
                {
                    _amazonCoreService.WriteToFile("AS 5896 Error Starting WorkSpace " + id + " " + wsname + " " + DateTime.Now);
                }
                else
                {
                    _amazonCoreService.WriteToFile("AS 5900 Error Starting WorkSpace " + id + " " + wsname + " " + e.Message + " " + DateTime.Now);
                }
                return "Bad Request";
            }
        }

        /// <summary>
        /// Opens a short-lived context and delegates to the overload below. The context is disposed
        /// once the awaited call has completed.
        /// </summary>
        public async Task<string> StopWorkspace(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await StopWorkspace(id, db);
            }
        }

        /// <summary>
        /// Finds the row with FindAsync, so it is matched by primary key and may come from entities
        /// the caller's context already tracks, without a query. Returns the AWS status text on
        /// success, "Bad Request" for a missing row or a lookup failure, and the "AS 6042" message
        /// when the AWS call or the audit throws.
        /// </summary>
        public async Task<string> StopWorkspace(int id, WsmContext db)
        {
            try
            {
                //get ws information
                DirectoryWorkspace ws = await db.DirectoryWorkspaces
                   .FindAsync(id);

                if (ws == null)
                {
                    return "Bad Request";
                }

                try
                {

                    AmazonWorkSpacesClient client = await GetWorkSpaceClient(ws.Account, ws.Region);

                    // Same shape as the start request: a single StopRequest for the row's
                    // workspace id.
                    List<StopRequest> a = new List<StopRequest>()
                    {
                        new StopRequest()
                        {
                            WorkspaceId = ws.WorkSpId
                        }
                    };
                    //update request
                    StopWorkspacesRequest request = new StopWorkspacesRequest()
                    {
                        StopWorkspaceRequests = a
                    };

                    //make request to stop workSpace
                    var response = await client.StopWorkspacesAsync(request);

                    //add to audit log
                    string username = "System";
                    // As in the first start overload, the actor is fixed as "System".
                    _amazonCoreService.AddAudit("Stop WorkSpace ", ws.WorkSpId, ws.Username, username, "Bulk Process", false,
                        (int)LoggingSeverity.Info);

                    return response.HttpStatusCode.ToString();
                }

                catch (Exception e)
                {
                    // Recorded at Info severity; control then falls through to the coded return.
                    await _amazonCoreService.AddErrorHandling(e.Message, "AmazonWorkspaceService",
                        "StopWorkspace", LoggingSeverity.Info, e, "System");
                }

                return "AS 6042 AWS API not accepting request";
            }
            catch (Exception e)
            {
                // Unlike the start methods, every failure here goes to the file log with its
                // message under one code.
                _amazonCoreService.WriteToFile("AS 6648 Error Stopping WorkSpace " + id + " " + e.Message + " " + DateTime.Now);
                return "Bad Request";
            }
        }

        /// <summary>
        /// Creates or updates the monthly summary in Hours for one workspace, keyed by account,
        /// workspace and DateFetched with the cost optimiser flag set. All usage figures come from
        /// DorlafenHours rows in the calendar month of date.
        /// </summary>
        public async Task SummaryRecord(string account, string region, string workspace, DateTime date, DirectoryWorkspace ws, WsmContext db)
        {
            try
            {
                // These values are assigned to UsageThreshold by the switches below. Traced
                // through them, VALUE gets 81, STANDARD 85, PERFORMANCE and POWER 83, POWERPRO 80,
                // GRAPHICS 217 and GRAPHICSPRO 80.
                int command = 81;
                int value = 85;
                int standard = 83;
                int performance = 83;
                int power = 80;
                int powerPro = 217;
                int graphics = 80;
                // The year and month of date limit every DorlafenHours query below to that
                // calendar month. For a date of 15 March, rows dated 1 to 31 March count.
                int year = date.Year;
                int month = date.Month;

                // An existing row must match DateFetched exactly, time of day included, as well as
                // the account, the workspace and the optimiser flag. If none matches, a new row is
                // created.
                if (db.Hours.Any(x => x.AccountId == account && x.WorkspaceID == workspace && x.DateFetched == date &&
                                      x.DorlafenCostOptimiser == true))
                {
                    // The same filter is queried a second time to load the row for update.
                    var record = db.Hours.FirstOrDefault(x =>
                        x.AccountId == account && x.WorkspaceID == workspace && x.DateFetched == date &&
                        x.DorlafenCostOptimiser == true);
                    // Billable hours are recomputed from the whole month each time, so repeated
                    // calls replace the total instead of adding to it.
                    record.BillableHours = db.DorlafenHours.Where(x =>
                            x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                            x.Date.Month == month)
                        .Sum(x => x.BillableHours);
                    // Compares the initial mode with the mode of the month's latest DorlafenHours
                    // row. With no rows the ?? falls back to InitialMode itself, so the two are
                    // equal and ChangeReported is left alone.
                    if (record.InitialMode !=
                        (db.DorlafenHours.OrderByDescending(x => x.Date).Where(x =>
                            x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                            x.Date.Month == month).FirstOrDefault()?.Mode ?? record.InitialMode))
                    {
                        // Set only when the modes differ; if they match, any earlier
                        // ChangeReported value stays.
                        record.ChangeReported = db.DorlafenHours.OrderByDescending(x => x.Date).Where(x =>
                            x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                            x.Date.Month == month).FirstOrDefault().Mode;
                    }

                    // A compute type name not listed here leaves UsageThreshold at its stored
                    // value.
                    switch (ws.ComputeTypeName)
                    {
                        case "VALUE":
                            record.UsageThreshold = command;
                            break;

                        case "STANDARD":
                            record.UsageThreshold = value;
                            break;

                        case "PERFORMANCE":
                            record.UsageThreshold = standard;
                            break;

                        case "POWER":
                            record.UsageThreshold = performance;
                            break;

                        case "POWERPRO":
                            record.UsageThreshold = power;
                            break;

                        case "GRAPHICS":
                            record.UsageThreshold = powerPro;
                            break;

                        case "GRAPHICSPRO":
                            record.UsageThreshold = graphics;
                            break;
                    }

                    // The update path changes only the hours, the reported change and the
                    // threshold; costs, modes and bundle stay as they were first saved. The save
                    // is synchronous.
                    db.SaveChanges();
                    return;
                }

                // No matching row, so a new summary is built from the workspace row and the
                // month's usage.
                Hours hour = new Models.Hours();

                hour.AccountId = account;
                hour.DateFetched = date;
                hour.WorkspaceID = workspace;
                hour.WorkSpaceDirectoryId = ws.DirectoryWorkspaceId;
                hour.BillableHours = db.DorlafenHours.Where(x => x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year && x.Date.Month == month).Sum(x => x.BillableHours);
                hour.Directory = ws.DirectoryId;
                hour.BundleType = ws.ComputeTypeName;
                hour.DorlafenCostOptimiser = true;
                hour.Region = ws.Region;
                // NewMode takes the workspace's running mode at the time of this call.
                hour.NewMode = ws.RunningMode;

                // Same threshold mapping as the update path; an unlisted compute type leaves
                // UsageThreshold at its type's default.
                switch (ws.ComputeTypeName)
                {
                    case "VALUE":
                        hour.UsageThreshold = command;
                        break;

                    case "STANDARD":
                        hour.UsageThreshold = value;
                        break;

                    case "PERFORMANCE":
                        hour.UsageThreshold = standard;
                        break;

                    case "POWER":
                        hour.UsageThreshold = performance;
                        break;

                    case "POWERPRO":
                        hour.UsageThreshold = power;
                        break;

                    case "GRAPHICS":
                        hour.UsageThreshold = powerPro;
                        break;

                    case "GRAPHICSPRO":
                        hour.UsageThreshold = graphics;
                        break;
                }



                // On the first day of the month the current running mode becomes the starting
                // mode, without reading DorlafenHours.
                if (date.Day == 1)
                {
                    hour.InitialMode = ws.RunningMode;

                }
                else
                {
                    // On other days the earliest DorlafenHours row of the month supplies the
                    // starting mode. This lookup filters on workspace and month only, not on
                    // account.
                    var previous = await db.DorlafenHours.OrderBy(x => x.Date)
                        .FirstOrDefaultAsync(x => x.WorkspaceID == workspace && x.Date.Year == date.Year &&
                                     x.Date.Month == date.Month);
                    if (previous != null)
                    {
                        hour.InitialMode = previous.Mode;
                    }
                    else
                    {
                        // There are no usage rows for this month yet, so the current running mode
                        // is used.
                        hour.InitialMode = ws.RunningMode;
                    }
                }

                // Same change check as the update path: a latest mode that differs is copied to
                // ChangeReported, and no rows means no change.
                if (hour.InitialMode !=
                        (db.DorlafenHours.OrderByDescending(x => x.Date).Where(x =>
                            x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                            x.Date.Month == month).FirstOrDefault()?.Mode ?? hour.InitialMode))
                {
                    hour.ChangeReported = db.DorlafenHours.OrderByDescending(x => x.Date).Where(x =>
                        x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                        x.Date.Month == month).FirstOrDefault().Mode;
                }

                try
                {
                    // Charges are matched on bundle and on root and user volume sizes compared as
                    // strings. A null volume size throws here, and the catch then logs it and
                    // returns without saving the record.
                    var fwd = await db.WorkspaceCharges.FirstOrDefaultAsync(x => x.Bundle == hour.BundleType && x.Root == ws.RootVolume.Value.ToString()
                                                                               && x.User ==
                                                                               ws.UserVolume.Value.ToString());

                    // Without a matching charge row the record is still saved, with its cost
                    // fields unset.
                    if (fwd != null)
                    {
                        hour.HourlyCost = fwd.Hourly;
                        hour.InitialCost = fwd.Initial;
                        hour.MonthlyCost = fwd.Monthly;


                        // If either mode is ALWAYS_ON, the flat monthly cost is charged.
                        if (hour.InitialMode == "ALWAYS_ON" || hour.NewMode == "ALWAYS_ON")
                        {
                            hour.TotalCost = hour.MonthlyCost;
                        }
                        else
                        {
                            // Otherwise the cost is the initial charge plus hours times the hourly
                            // rate. With an initial charge of 7.25, a rate of 0.30 and 40 billable
                            // hours, the total is 7.25 + 12.00 = 19.25.
                            hour.TotalCost = hour.InitialCost + (hour.HourlyCost * hour.BillableHours);
                        }

                    }



                    // The record is added and saved only here. If the charge lookup or the save
                    // fails, the catch below handles it and the record is not saved.
                    db.Hours.Add(hour);
                    await db.SaveChangesAsync();
                    return;
                }
                catch (Exception e)
                {
                    // The outer catch uses the same code 1422, so the log line does not show which
                    // stage failed.
                    _amazonCoreService.WriteToFile("SS1422 Unable to create summary record " + e.Message + " " + DateTime.Now);
                    return;
                }
            }
            catch (Exception e)
            {
                // Catches failures before the charge lookup, such as the existence queries or the
                // update-path save. The method returns normally in every case, so callers cannot
                // tell that the summary was not written.
                _amazonCoreService.WriteToFile("SS1422 Unable to create summary record " + e.Message + " " + DateTime.Now);
            }
        }
    }
}
