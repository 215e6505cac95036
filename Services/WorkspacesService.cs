/*
 * Serves WorkSpaces inventory data kept in the WsmContext database to the portal: filtered and
 * paged lists, exports, performance and usage reports, tag pivots, and Active Directory
 * comparisons. Every method opens its own short-lived context from the factory and disposes it
 * before returning, so entities come back detached and no state is shared between calls. Listing
 * methods narrow rows by the caller's role claims, checking Directory, then Region, then Account.
 * Rebuilds and starts are not run here: they are queued as Hangfire background jobs that call the
 * workspace service later. Active Directory lookups bind with stored directory or portal
 * credentials and treat most failures as "enabled" or "nothing found".
 */
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models;
using Microsoft.EntityFrameworkCore;
using Services.AmazonWsm;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Threading.Tasks;
using Models.Pagination;
using Models.Filtering;
using Models.Context;
using Hangfire;
using Models.Dto;
using Bundle = Models.Bundle;
using Image = Models.Image;
using Directory = Models.Directory;

namespace Services
{
    /// <summary>
    /// Implements IWorkspacesService on top of the database context factory, plus two Amazon-side
    /// services for admin-scoped workspace lists, logging, job targets and notifications.
    /// </summary>
    public class WorkspacesService : IWorkspacesService
    {

        /// <summary>
        /// Used here only to write Active Directory errors to the log file in GetUserAccountStatus.
        /// </summary>
        private readonly IAmazonCoreService _amazonCoreService;
        /// <summary>
        /// Supplies admin-scoped workspace lists, and is the target of the scheduled rebuild and
        /// start jobs and of the rebuild notification.
        /// </summary>
        private readonly IAmazonWorkspaceService _amazonWorkspaceService;
        /// <summary>
        /// A factory rather than one context, so each call gets a fresh context and parallel calls
        /// never share change tracking.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;

        public WorkspacesService(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService, IAmazonWorkspaceService workspacesService)
        {
            this._contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
            _amazonWorkspaceService = workspacesService;
        }

        /// <summary>
        /// Inserts one reboot audit row and saves at once. The caller's object is the one that gets
        /// tracked and written.
        /// </summary>
        public async Task CreateRebootRequestAudit(RebootRequestAudit request)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                await db.RebootRequestAudits.AddAsync(request);
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Adds the tag and saves, then returns the same instance, which now carries any key the
        /// database generated.
        /// </summary>
        public async Task<PortalTag> CreateTag(PortalTag tag)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                db.Tags.Add(tag);
                await db.SaveChangesAsync();
                return tag;
            }
        }

        /// <summary>
        /// Finds the first tag matching both the workspace id and the tag name, removes it and
        /// saves. Only one row is removed even if several match.
        /// </summary>
        public async Task DeleteTag(int workspaceId, string keyName)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                PortalTag? tag = db.Tags.Where(x => x.DirectoryWorkspaceId == workspaceId && x.TagName == keyName).FirstOrDefault();
                db.Tags.Remove(tag);
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Builds one row per workspace with its account, bundle, directory and region, then
        /// resolves a display image for each one through the Bundles and Images tables.
        /// </summary>
        public async Task<List<BundleImage>> GetBundleImageData()
        {
            List<BundleImage> returnData = new();

            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var images = await db.Images.ToListAsync(); 
                // Projection runs in SQL, so only the five needed columns are loaded for every
                // workspace.
                List<BundleImage> data = await db.DirectoryWorkspaces.Select(x => new BundleImage { WorkSpace = x.WorkSpId, Account= x.Account, Bundle = x.BundleId, Directory = x.DirectoryId, Region = x.Region }).ToListAsync();
                foreach (BundleImage d in data)
                {
                    // A bundle is matched on id and region together, and bundles with no ImageId
                    // are ignored. If none matches, Image stays unset for this row.
                    Bundle? bundle = await db.Bundles.Where(x => x.BundleId == d.Bundle && x.Region == d.Region && x.ImageId != null).FirstOrDefaultAsync();
                    if (bundle != null )
                    {
                        // Prefers the image's Name. If no image with that id has a name, the raw
                        // ImageId from the bundle is shown instead.
                        Image? image = await db.Images.Where(x => x.ImageId == bundle.ImageId && x.Name != null).FirstOrDefaultAsync();
                        if (image != null)
                        {
                            d.Image = image.Name;
                        }
                        else
                        {
                            d.Image = bundle.ImageId;
                        }
                       
                    }
                    
                }

                // Sort is done in memory after images are resolved, so rows with no image sort by
                // the null Image within their region and bundle.
                returnData = data.OrderBy(x => x.Region).ThenBy(x => x.Bundle).ThenBy(x => x.Image).ToList();
            }

            return returnData;
        }

        /// <summary>
        /// Lists computer accounts in Active Directory that have no matching workspace, across
        /// every directory of every AD-integrated AWS account.
        /// </summary>
        public async Task<List<ComputerObject>> GetComputeObjectsWithNoWorkspace(bool ping)
        {
            List<ComputerObject> result = new();

            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var accounts = await db.AWSAccounts.Where(x => x.ADIntegrated).ToListAsync();
                foreach (var account in accounts)
                {
                    var directories = await db.Directories.Where(x => x.AccountId == account.AccountId).ToListAsync();
                    foreach (var directory in directories)
                    {
                        // Runs one directory search after another on the shared context. A
                        // directory whose search fails adds whatever it found before the failure,
                        // which may be nothing.
                        var complist = await DirectoryComputers(db, directory.DirectoryId, ping);
                        result.AddRange(complist);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns one page of workspaces for the grid: text search and field filters first, then
        /// role-claim scope, then sort, then paging, with HTML badges built into the rows.
        /// </summary>
        public WsmPaginatedResponse<WorkspaceItem> GetFilteredOrderedWorkspaceList(WorkspaceDataRequest request)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                WsmPaginatedResponse<WorkspaceItem> response = new();

                //set as iqueryable so we won't bother the server.
                var allData = db.DirectoryWorkspaces.AsQueryable();

                //set filter conditions
                if (!string.IsNullOrEmpty(request?.Filter?.Search) == true)
                {
                    // Search matches a substring in most columns, including given name and surname
                    // joined by a space, but ConnectionState must equal the search text exactly.
                    allData = allData.Where(x => x.Region.Contains(request.Filter.Search)
                    || x.ComputerName.Contains(request.Filter.Search)
                    || x.WorkSpId.Contains(request.Filter.Search)
                    || x.RegCode.Contains(request.Filter.Search)
                    || x.Username.Contains(request.Filter.Search)
                    || (x.GivenName + " " + x.Surname).Contains(request.Filter.Search)
                    || x.IpAddress.Contains(request.Filter.Search)
                    || x.ComputeTypeName.Contains(request.Filter.Search)
                    || x.State.Contains(request.Filter.Search)
                    || x.ConnectionState.Equals(request.Filter.Search)
                    || x.DirectoryId.Contains(request.Filter.Search)
                    || x.Protocol.Contains(request.Filter.Search)
                    || x.RunningMode.Contains(request.Filter.Search)
                );
                }

                if (!string.IsNullOrEmpty(request.Filter?.Region))
                {
                    allData = allData.Where(x => x.Region == request.Filter.Region);
                }

                if (!string.IsNullOrEmpty(request.Filter?.ComputeType))
                {
                    allData = allData.Where(x => x.ComputeTypeName == request.Filter.ComputeType);
                }

                if (!string.IsNullOrEmpty(request.Filter?.State))
                {
                    allData = allData.Where(x => x.State == request.Filter.State);
                }

                if (!string.IsNullOrEmpty(request.Filter?.RunningMode))
                {
                    allData = allData.Where(x => x.RunningMode == request.Filter.RunningMode);
                }

                // WorkSpaceType 0 or less means no filter. 2 keeps only secondary workspaces, and
                // any other positive value keeps only primary ones.
                if (request.Filter?.WorkSpaceType > 0)
                {
                    bool isSecondary = request.Filter.WorkSpaceType == 2;
                    allData = allData.Where(x => x.SecondaryWorkSpace == isSecondary);
                }


                // Role claims are loaded eagerly for the user named in the request. The roleids
                // list is sent into the SQL query, and the claims come back into memory.
                string userid = db.Users.Where(x => x.UserName == request.Username).FirstOrDefault().Id;
                var roleids = db.UserRoles.Where(x => x.UserId == userid).Select(x => x.RoleId).ToList();
                var roleclaims = db.RoleClaims.Where(x => roleids.Any(y => y == x.RoleId)).ToList();

                var directories = roleclaims.Where(x => x.ClaimType == "Directory").Select(x => x.ClaimValue).ToList();
                var regions = roleclaims.Where(x => x.ClaimType == "Region").Select(x => x.ClaimValue).ToList();
                var accounts = roleclaims.Where(x => x.ClaimType == "Account").Select(x => x.ClaimValue).ToList();

                // A Tag claim turns off all scope filtering. Otherwise only the first claim type
                // found is used, in the order Directory, Region, Account. For example, claims
                // Region=A and Account=B filter by region only, and the account claim is ignored.
                // A user with none of these claims sees every workspace.
                if (!roleclaims.Any(x => x.ClaimType == "Tag"))
                {
                    if (roleclaims.Any(x => x.ClaimType == "Directory"))
                    {
                        allData = allData.Where(x => directories.Contains(x.DirectoryId));
                    }
                    else if (roleclaims.Any(x => x.ClaimType == "Region"))
                    {
                        allData = allData.Where(x => regions.Contains(x.Region));
                    }
                    else if (roleclaims.Any(x => x.ClaimType == "Account"))
                    {
                        allData = allData.Where(x => accounts.Contains(x.Account));
                    }

                }

                //set ordering
                if (!string.IsNullOrEmpty(request.Filter?.Sort))
                {
                    // Only "Computer Name" sorts by computer name, and any other non-empty Sort
                    // value sorts by username. Any SortDir other than "asc" sorts descending. With
                    // no Sort the page order is whatever the database returns.
                    if (request.Filter.Sort == "Computer Name")
                    {
                        allData = request.Filter.SortDir == "asc" ? allData.OrderBy(x => x.ComputerName) : allData.OrderByDescending(x => x.ComputerName);
                    } else
                    {
                        allData = request.Filter.SortDir == "asc" ? allData.OrderBy(x => x.Username) : allData.OrderByDescending(x => x.Username);
                    }
                }

                // Counted after filtering but before paging, so TotalRecords is the full number of
                // matches across all pages.
                response.TotalRecords = allData.Count();
                response.RecordsDisplayed = request.RecordsDisplayed;
                response.PageNumber = request.PageNumber;

                // PageNumber is 1-based. For example, page 3 with 25 per page skips 50 rows and
                // takes the next 25.
                var data = allData.Skip((request.PageNumber - 1) * request.RecordsDisplayed)
                            .Take(request.RecordsDisplayed)
                            .Select(x => new WorkspaceItem
                            {
                                Id = x.DirectoryWorkspaceId,
                                Region = x.Region,
                                ComputerName = x.ComputerName,
                                WorkSpId = x.WorkSpId,
                                Secondary = x.SecondaryWorkSpace,
                                MmrDescription = x.SecondaryWorkSpace ? "<i class=\"fa-solid fa-circle-s text-primary fs-3\"></i>" : "<i class=\"fa-solid fa-circle-p text-info fs-3\"></i>",
                                RegCode = x.RegCode,
                                Username = x.Username,
                                Name = x.GivenName + " " + x.Surname,
                                IpAddress = x.IpAddress,
                                ComputeTypeName = x.ComputeTypeName,
                                RunningMode = x.RunningMode,
                                BundleId = x.BundleId,
                                State = x.ErrorMessage == "Scheduled for Termination" ? $"<span class='badge bg-danger' style='color:white'>Scheduled for Termination</span>" :
                                        x.State == "AVAILABLE" && x.ConnectionState == "CONNECTED" ? $"<span class='badge bg-primary text-white'>{x.ConnectionState}</span>" :
                                        x.State == "AVAILABLE" ? $"<span class='badge bg-success text-white'>{x.State}</span>" :
                                        x.State == "STOPPED" ? $"<span class='badge bg-secondary text-dark'>{x.State}</span>" :
                                        new List<string> { "STARTING", "STOPPING", "RESTORING", "REBUILDING", "REBOOTING", "PENDING", "UPDATING" }.Contains(x.State) ? $"<span class='badge bg-warning text-dark'>{x.State}</span>" :
                                        new List<string> { "UNHEALTHY", "ADMIN_MAINTENANCE", "ERROR", "IMPAIRED", "MAINTENANCE", "SUSPENDED", "TERMINATED", "TERMINATING" }.Contains(x.State) ? $"<span class='badge bg-danger text-white'>{x.State}</span>" :
                                        x.State,
                                LastActivity = x.LastConnect.HasValue ? x.LastConnect.Value.ToString("dd/MM/yyyy HH:mm:ss") : null,
                                DirectoryId = x.DirectoryId,
                                Updated = x.Updatetime.ToString("dd/MM/yyyy HH:mm:ss"),
                                Protocol = x.Protocol,
                                Agent = string.IsNullOrEmpty(x.OsVersion) ? "<span><i class=\"fa-solid fa-circle-xmark text-danger\"></i></span>" : "<span><i class=\"fa-solid fa-circle-check text-success\"></i></span>",
                            })
                            .ToList();

                response.Result = data;

                return response;
            }




        }

        /// <summary>
        /// Returns every workspace in the user's role-claim scope as plain-text rows for export,
        /// with no search, sort or paging. Primary/Secondary and Yes/No stand in for the grid's
        /// HTML icons.
        /// </summary>
        public async Task<List<WorkspaceItem>> GetWorkspacesForExport(string username)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                IQueryable<DirectoryWorkspace> workspaces = db.DirectoryWorkspaces;

                string userid = db.Users.Where(x => x.UserName == username).FirstOrDefault().Id;

                var roleids = db.UserRoles.Where(x => x.UserId == userid).Select(x => x.RoleId).ToList();
                var roleclaims = db.RoleClaims.Where(x => roleids.Any(y => y == x.RoleId)).ToList();

                var directories = roleclaims.Where(x => x.ClaimType == "Directory").Select(x => x.ClaimValue).ToList();
                var regions = roleclaims.Where(x => x.ClaimType == "Region").Select(x => x.ClaimValue).ToList();
                var accounts = roleclaims.Where(x => x.ClaimType == "Account").Select(x => x.ClaimValue).ToList();

                // Same scope rule as the grid: any Tag claim disables scoping. Otherwise only the
                // first of Directory, Region and Account found applies.
                if (!roleclaims.Any(x => x.ClaimType == "Tag"))
                {
                    if (roleclaims.Any(x => x.ClaimType == "Directory"))
                    {
                        workspaces = workspaces.Where(x => directories.Contains(x.DirectoryId));
                    }
                    else if (roleclaims.Any(x => x.ClaimType == "Region"))
                    {
                        workspaces = workspaces.Where(x => regions.Contains(x.Region));
                    }
                    else if (roleclaims.Any(x => x.ClaimType == "Account"))
                    {
                        workspaces = workspaces.Where(x => accounts.Contains(x.Account));
                    }
                }

                var data = await workspaces.Select(x => new WorkspaceItem
                {
                    Id = x.DirectoryWorkspaceId,
                    Region = x.Region,
                    ComputerName = x.ComputerName,
                    WorkSpId = x.WorkSpId,
                    Secondary = x.SecondaryWorkSpace,
                    MmrDescription = x.SecondaryWorkSpace ? "Secondary" : "Primary",
                    RegCode = x.RegCode,
                    Username = x.Username,
                    Name = x.GivenName + " " + x.Surname,
                    IpAddress = x.IpAddress,
                    ComputeTypeName = x.ComputeTypeName,
                    RunningMode = x.RunningMode,
                    BundleId = x.BundleId,
                    State = x.State,

                    LastActivity = x.LastConnect.HasValue ? x.LastConnect.Value.ToString("dd/MM/yyyy HH:mm:ss") : null,
                    DirectoryId = x.DirectoryId,
                    Updated = x.Updatetime.ToString("dd/MM/yyyy HH:mm:ss"),
                    Protocol = x.Protocol,
                    Agent = string.IsNullOrEmpty(x.OsVersion) ? "No" : "Yes",
                })
                .ToListAsync();
                return data;
            }
        }

        /// <summary>
        /// Gets the admin-scoped list from the workspace service and keeps workspaces flagged as
        /// orphaned or whose AD account is not enabled.
        /// </summary>
        public async Task<List<DirectoryWorkspace>> GetOrphanedWorkspaces(string username)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var allworkpaces = await _amazonWorkspaceService.WorkSpacesForAdmin(username);
                List<DirectoryWorkspace> orphanedWorkspaces = allworkpaces.Where(x => x.Orphaned || x.ADEnabled == false).ToList();
                return orphanedWorkspaces;
            }
        }

        /// <summary>
        /// Reports workspaces with at least one alert whose AP and AM are both at or below the
        /// portal's LPU and LMU values, most alerts first.
        /// </summary>
        public async Task<List<WorkspacePerformance>> GetOverprovisioned()
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                // Reads the first portal configuration row. Its thresholds are sent into the query
                // as parameters.
                PortalConfiguration wsmc = await db.PortalConfiguration.FirstOrDefaultAsync();
                int? lpu = wsmc.LPU;
                int? lmu = wsmc.LMU;
                // Both conditions must hold here, while GetUnderprovisioned needs only one. A null
                // LPU or LMU makes its comparison false, so no rows pass.
                var workspaces = await db.DirectoryWorkspaces
                                    .Where(x => x.AlertCount >= 1 && (x.AP <= lpu && x.AM <= lmu))
                                    .Select(x => new WorkspacePerformance()
                                    {
                                        Id = x.DirectoryWorkspaceId,
                                        WorkSpaceId = x.WorkSpId,
                                        AP = x.AP,
                                        AM = x.AM,
                                        ComputeType = x.ComputeTypeName,
                                        UserName = x.Username,
                                        PerformanceEvents = x.AlertCount
                                    })
                                    .OrderByDescending(x => x.PerformanceEvents)
                                    .ToListAsync();

                return workspaces;
            }
        }

        /// <summary>
        /// Returns the admin-scoped workspace list sorted by Uptime, highest first.
        /// </summary>
        public async Task<List<DirectoryWorkspace>> GetRunningHours(string username)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var allworkpaces = await _amazonWorkspaceService.WorkSpacesForAdmin(username);
                var ordered = allworkpaces.OrderByDescending(x => x.Uptime).ToList();
                return ordered;
            }
        }

        /// <summary>
        /// Looks up a tag by its primary key. FindAsync returns null when the id is absent.
        /// </summary>
        public async Task<PortalTag> GetTag(int id)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return await db.Tags.FindAsync(id);
            }
        }

        /// <summary>
        /// Returns the first tag with this workspace id and tag name, or null.
        /// </summary>
        public async Task<PortalTag> GetTag(int workspaceId, string keyName)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return await db.Tags.Where(x => x.DirectoryWorkspaceId == workspaceId && x.TagName == keyName).FirstOrDefaultAsync();
            }
        }
        /// <summary>
        /// Asks the AWS WorkSpaces API for the tags of one resource through the given client. Any
        /// exception is swallowed and an empty response is returned, so callers cannot tell a
        /// failure from a resource with no tags.
        /// </summary>
        public async Task<DescribeTagsResponse> GetTags(string WorkSpaceId, AmazonWorkSpacesClient client)
        {
            var tagRequest = new DescribeTagsRequest();
            tagRequest.ResourceId = WorkSpaceId;
            try
            {
                return await client.DescribeTagsAsync(tagRequest);

            }
            catch (Exception)
            {
                return new DescribeTagsResponse();
            }

        }

        /// <summary>
        /// Reports workspaces with at least one alert where AP reaches HPU or AM reaches HMU
        /// (either one is enough), most alerts first.
        /// </summary>
        public async Task<List<WorkspacePerformance>> GetUnderprovisioned()
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                PortalConfiguration wsmc = await db.PortalConfiguration.FirstOrDefaultAsync();
                int? hpu = wsmc.HPU;
                int? hmu = wsmc.HMU;
                var workspaces = await db.DirectoryWorkspaces
                                    .Where(x => x.AlertCount >= 1 && (x.AP >= hpu || x.AM >= hmu))
                                    .Select(x => new WorkspacePerformance()
                                    {
                                        Id = x.DirectoryWorkspaceId,
                                        WorkSpaceId = x.WorkSpId,
                                        AP = x.AP,
                                        AM = x.AM,
                                        ComputeType = x.ComputeTypeName,
                                        UserName = x.Username,
                                        PerformanceEvents = x.AlertCount
                                    })
                                    .OrderByDescending(x => x.PerformanceEvents)
                                    .ToListAsync();

                return workspaces;
            }
        }

        /// <summary>
        /// Returns the workspace with this key, or null. The entity comes back detached because the
        /// context is disposed on return.
        /// </summary>
        public DirectoryWorkspace GetWorkspace(int id)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return db.DirectoryWorkspaces.FirstOrDefault(x => x.DirectoryWorkspaceId == id);
            }
        }

        /// <summary>
        /// Matches the computer name exactly and returns the first hit or null.
        /// </summary>
        public async Task<DirectoryWorkspace> GetWorkspace(string computerName)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return await db.DirectoryWorkspaces.Where(x => x.ComputerName == computerName).FirstOrDefaultAsync();
            }
        }

        /// <summary>
        /// Filters activity rows whose ComputeTypeName equals the given value and whose
        /// ActivityTime is on or after fromDate.
        /// </summary>
        public async Task<List<WorkspaceActivity>> GetWorkspaceActivity(string computerName, DateTime fromDate)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var data = await db.Activities.Where(x => x.ComputeTypeName == computerName && x.ActivityTime >= fromDate).ToListAsync();
                return data;
            }
        }

        /// <summary>
        /// Returns the first workspace with this WorkSpaces id, or null.
        /// </summary>
        public DirectoryWorkspace GetWorkspaceByWorkSpId(string id)
        {
            using(WsmContext db = _contextFactory.CreateDbContext())
            {
                return db.DirectoryWorkspaces.Where(x=>x.WorkSpId == id).FirstOrDefault();
            }
        }
        /// <summary>
        /// Matches only the primary workspace: both the id and the username must match, and
        /// secondary workspaces are excluded.
        /// </summary>
        public DirectoryWorkspace GetWorkspaceByWorkSpIdAndUsername(string id, string username)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return db.DirectoryWorkspaces.Where(x => x.WorkSpId == id && x.Username == username && !x.SecondaryWorkSpace).FirstOrDefault();
            }
        }

        /// <summary>
        /// Only the year and month of the argument are used, so any day in a month returns the logs
        /// for the whole month.
        /// </summary>
        public async Task<List<WorkspaceProvisionLog>> GetWorkspaceProvisionLogs(DateTime request)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var data = await db.WorkspaceProvisionLogs.Where(x => x.Year == request.Year && x.Month == request.Month).ToListAsync();
                return data;
            }
        }

        /// <summary>
        /// The identity name may match either Email or Username, and the separate email argument is
        /// also checked against Email. A workspace matching any of the three is returned.
        /// </summary>
        public List<DirectoryWorkspace> GetWorkspacesByIdentityName(string identityName, string email)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return db.DirectoryWorkspaces.Where(x => x.Email == identityName || x.Username == identityName || x.Email == email).ToList();
            }
        }
        public List<DirectoryWorkspace> GetWorkspacesByUsername(string username)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return db.DirectoryWorkspaces.Where(x => x.Username == username).ToList();
            }
        }

        /// <summary>
        /// Counts every workspace row with no scoping, in one COUNT query.
        /// </summary>
        public int GetWorkSpacesCount()
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return db.DirectoryWorkspaces.Count();
            }
        }



        /// <summary>
        /// Keeps workspaces that have an AutoChangeAlertTime and whose AlertCount is outside the
        /// band between the thresholds. For example, upper 5 and lower 1 match counts 0, 1, 5 and 9
        /// but not 2 to 4.
        /// </summary>
        public async Task<List<DirectoryWorkspace>> GetWorkspaceWithAlerts(int upperThreshold, int lowerThreshold)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var workspaces = await db.DirectoryWorkspaces.Where(x => x.AutoChangeAlertTime != null &&
                        (x.AlertCount >= upperThreshold || x.AlertCount <= lowerThreshold))
                        .OrderByDescending(x => x.AlertCount)
                        .ToListAsync();

                return workspaces;
            }
        }

        /// <summary>
        /// Pivots tags into columns: each workspace gets a TagValues entry for every distinct tag
        /// name in the table, sorted by name.
        /// </summary>
        public async Task<List<WorkspaceWithTags>> GetWorkspaceWithTags()
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var tags = await db.Tags.ToListAsync();
                var tagNames = tags.Select(x => x.TagName).Distinct().OrderBy(x => x).ToList();

                // Workspaces and tags are loaded in two queries, and the pivot is then built in
                // memory.
                var workspaces = await db.DirectoryWorkspaces.Select(x => new WorkspaceWithTags
                {
                    DirectoryWorkspaceId = x.DirectoryWorkspaceId,
                    DirectoryId = x.DirectoryId,
                    Compute = x.ComputeTypeName,
                    ComputerName = x.ComputerName,
                    LastConnect = x.LastConnect,
                    IPAddress = x.IpAddress,
                    Mode = x.RunningMode,
                    Email = x.Email,
                    Name = x.GivenName + " " + x.Surname,
                    State = x.State,
                    Region = x.Region,
                    UserName = x.Username,
                    WorkSpace = x.WorkSpId
                }).ToListAsync();

                foreach (var workspaceTags in workspaces)
                {
                    foreach (var tn in tagNames)
                    {
                        var tag = tags.FirstOrDefault(x => x.DirectoryWorkspaceId == workspaceTags.DirectoryWorkspaceId && x.TagName == tn);
                        // Missing tags become empty strings, so every row has the same keys. For
                        // example, with tag names Cost and Owner, a workspace tagged only Owner=x
                        // gets Cost="" and Owner="x".
                        workspaceTags.TagValues[tn] = tag?.TagValue ?? string.Empty;
                    }
                }

                return workspaces;
            }
        }

        /// <summary>
        /// Queues a Hangfire rebuild for every workspace on the bundle, skipping those tagged
        /// NoRebuild unless overrideNoRebuild is set, and notifies each user of the time.
        /// </summary>
        public async Task ScheduleRebuilds(bool overrideNoRebuild, string bundleId, TimeSpan? customRebuildTime)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var workspaceList = await db.DirectoryWorkspaces.Where(x => x.BundleId == bundleId).Select(x => new { x.Email, x.WorkSpId, x.Reboothour, x.DirectoryWorkspaceId, x.WorkspaceTags }).ToListAsync();
                foreach (var workspace in workspaceList)
                {
                    if (!workspace.WorkspaceTags.Any(x => x.TagName == "NoRebuild") || overrideNoRebuild)
                    {                       
                        // The rebuild time defaults to 03:00. A custom time replaces it. With no
                        // custom time, 03:30 is used when the portal Reboot setting is on. The
                        // setting is read again for every workspace.
                        TimeSpan requestedRebuildTime = new TimeSpan(3, 0, 0) ;
                        if (customRebuildTime != null)
                        {
                                requestedRebuildTime = customRebuildTime.GetValueOrDefault();
                        } else
                        {
                            bool rebootOn = db.PortalConfiguration.FirstOrDefault().Reboot;
                                if (rebootOn)
                                {
                                    requestedRebuildTime = new TimeSpan(3, 30, 0);
                                }
                        }

                        var scheduleDateTime = DateTime.Today + requestedRebuildTime;
                        // A time already passed today moves to tomorrow. For example, at 10:00
                        // with a 03:00 target, today 03:00 is in the past, so the job runs
                        // tomorrow at 03:00 with a delay of 17 hours.
                        if (scheduleDateTime <= DateTime.Now) scheduleDateTime = scheduleDateTime.AddDays(1);
                        var delay = scheduleDateTime - DateTime.Now;

                        // Hangfire stores the call and its arguments, and runs the rebuild later
                        // under "System" through the workspace service.
                        BackgroundJob.Schedule(() => _amazonWorkspaceService.ScheduleRebuildWorkspace(workspace.DirectoryWorkspaceId, "System"), delay);

                        // The notification is sent right after queuing and uses the computed local
                        // time as dd/MM/yyyy HH:mm.
                        await _amazonWorkspaceService.SendRebuildScheduled(db, workspace.Email, workspace.WorkSpId, scheduleDateTime.ToString("dd/MM/yyyy HH:mm"));
                    }
                }
            }
               
        }

        /// <summary>
        /// Queues one Hangfire start job per workspace, for all workspaces or only those whose
        /// BundleId equals bundleName, to run at startDate.
        /// </summary>
        public async Task ScheduleStart(bool startAll, string bundleName, DateTime startDate)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var workspaceList = new List<int>();
                if (startAll)
                {
                    workspaceList = await db.DirectoryWorkspaces.Select(x => x.DirectoryWorkspaceId).ToListAsync();
                } else
                {
                    workspaceList = await db.DirectoryWorkspaces.Where(x => x.BundleId == bundleName).Select(x => x.DirectoryWorkspaceId).ToListAsync();
                }

                foreach (var workspace in workspaceList)
                {
                    try
                    {
                        // Each job gets its own workspace id. A failure to queue one job is
                        // swallowed, so the rest are still queued.
                        BackgroundJob.Schedule(() => _amazonWorkspaceService.StartWorkspace(workspace, "System"), startDate);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Distinct tag names, sorted, worked out in the database.
        /// </summary>
        public async Task<List<string>> TagNames()
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                return await db.Tags.Select(x => x.TagName).Distinct().OrderBy(x => x).ToListAsync();

            }
        }

        /// <summary>
        /// Lists admin-scoped workspaces not connected within the given number of days, each with
        /// its AD account status, and marks the ones created within the last week as NewWs.
        /// </summary>
        public async Task<List<UnusedWorkspace>> UnusedWorkspaces(int days, string username)
        {
            List<UnusedWorkspace> unused = new List<UnusedWorkspace>();

            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var allworkpaces = await _amazonWorkspaceService.WorkSpacesForAdmin(db, username);

                var aged = DateTime.Now.AddDays(-days);
                var newaged = DateTime.Now.AddDays(-7);
                // A workspace is unused when its last connection is at or before the cutoff, or
                // when it has never connected and was created at or before the cutoff. For
                // example, with days=30, one created 40 days ago that never connected is included.
                var unusedEC2GW = allworkpaces.Where(x => (x.LastConnect <= aged || x.LastConnect == null && x.CreateDate <= aged)).ToList();

                foreach (var x in unusedEC2GW)
                {
                    // Created more than a week ago means NewWs stays at its default. Newer
                    // workspaces go to the else branch, which sets NewWs to true.
                    if (x.CreateDate <= newaged)
                    {                       
                        string newwsUsername = x.Username.Substring(x.Username.IndexOf("\\") + 1);
                        var newwsUser = GetUserAccountStatus(db, newwsUsername, x.DirectoryId);
                        UnusedWorkspace newunusedWorkspace = new UnusedWorkspace
                        {
                            DirectoryWorkspaceId = x.DirectoryWorkspaceId,
                            ComputerName = x.ComputerName,
                            WorkSpId = x.WorkSpId,
                            Username = x.Username,
                            IpAddress = x.IpAddress,
                            RunningMode = x.RunningMode,
                            State = x.State,
                            ConnectionState = x.ConnectionState,
                            LastConnect = x.LastConnect,
                            DirectoryId = x.DirectoryId,
                            OsVersion = x.OsVersion,
                            BundleId = x.BundleId,
                            UserStatus = newwsUser
                        };
                        unused.Add(newunusedWorkspace);

                    } else
                    {                       
                        string username2 = x.Username.Substring(x.Username.IndexOf("\\") + 1);
                        var userstatus = GetUserAccountStatus(db, username2, x.DirectoryId);

                        UnusedWorkspace unusedWorkspace = new UnusedWorkspace
                        {
                            DirectoryWorkspaceId = x.DirectoryWorkspaceId,
                            ComputerName = x.ComputerName,
                            WorkSpId = x.WorkSpId,
                            Username = x.Username,
                            IpAddress = x.IpAddress,
                            RunningMode = x.RunningMode,
                            State = x.State,
                            ConnectionState = x.ConnectionState,
                            LastConnect = x.LastConnect,
                            DirectoryId = x.DirectoryId,
                            OsVersion = x.OsVersion,
                            BundleId = x.BundleId,
                            UserStatus = userstatus,
                            NewWs = true
                        };
                        unused.Add(unusedWorkspace);
                    }

                }

                return unused;

            }

            
        }

        /// <summary>
        /// Attaches the detached entity as Modified, so every mapped column is written back, not
        /// only the ones changed.
        /// </summary>
        public async Task<DirectoryWorkspace> UpdateWorkspace(DirectoryWorkspace workspace)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                db.Entry(workspace).State = EntityState.Modified;
                await db.SaveChangesAsync();
                return workspace;
            }

        }
        /// <summary>
        /// The cutoff is now plus threshold days, so a negative threshold looks back. For example,
        /// -7 returns stats from the last seven days, oldest first.
        /// </summary>
        public async Task<List<Models.Stat>> WorkspaceStats(string id, int threshold)
        {
            using(WsmContext db =_contextFactory.CreateDbContext())
            {
                var fromDate = DateTime.Now.AddDays(threshold);
                return await db.Stats.Where(x => x.ComputeTypeName == id && x.Updatetime >= fromDate).OrderBy(x=>x.Updatetime).ToListAsync();
            }
        }

        /// <summary>
        /// Searches the directory's OU in Active Directory for computer accounts whose names match
        /// no workspace ComputerName in that directory. It binds with the directory account's
        /// stored credentials.
        /// </summary>
        private async Task<List<ComputerObject>> DirectoryComputers(WsmContext db, string directoryId, bool ping)
        {
            List<ComputerObject> computerObjects = new();
            List<string> workspaces = await db.DirectoryWorkspaces.Where(x => x.DirectoryId == directoryId).Select(x => x.ComputerName).ToListAsync();
            Directory directory = await db.Directories.Where(x => x.DirectoryId == directoryId).FirstOrDefaultAsync();
            DirectoryAccount diraccount = await db.DirectoryAccounts.Where(x => x.DirectoryId == directoryId).FirstOrDefaultAsync();
            // The search runs only when the directory has at least one workspace, a Directories
            // row and a DirectoryAccounts row. Otherwise the list comes back empty.
            if (workspaces.Any() && directory != null && diraccount != null)
            {
                try
                {
                    // An empty ComputerPrincipal used as the query filter matches every computer
                    // object in the given OU container.
                    ComputerPrincipal qpc = new ComputerPrincipal(new PrincipalContext(ContextType.Domain, diraccount.NetBios, directory.DirectoryOU, diraccount.Account, diraccount.PasswordDecrypted));

                    PrincipalSearcher ps = new PrincipalSearcher();
                    ps.QueryFilter = qpc;

                    foreach (var found in ps.FindAll())
                    {
                        ComputerPrincipal computer = (ComputerPrincipal)found;
                        // The name comparison is exact and case-sensitive.
                        if (!workspaces.Any(x => x == computer.Name))
                        {
                            var type = "Unknown";
                            // Names are classified by prefix: WSAMZN or A- means WorkSpace,
                            // EC2AMAZ means EC2 Instance, and anything else is Unknown.
                            if (computer.Name.StartsWith("WSAMZN") || computer.Name.StartsWith("A-"))
                            {
                                type = "WorkSpace";
                            }
                            if (computer.Name.StartsWith("EC2AMAZ"))
                            {
                                type = "EC2 Instance";
                            }
                            computerObjects.Add(new ComputerObject { Computer = computer.Name, Directory = directoryId, Type = type });
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Any exception during the bind or search is swallowed, so the list holds whatever was
            // added before it.
            return computerObjects;
        }
        /// <summary>
        /// Returns whether the user's AD account is enabled. It returns true for any case it cannot
        /// check: accounts not integrated with AD, lookup errors, or users not found.
        /// </summary>
        private bool GetUserAccountStatus(WsmContext db, string userName, string directory)
        {
            try
            {
                Directory? diraccount = db.Directories.Where(x => x.DirectoryId == directory).FirstOrDefault();
                DirectoryAccount? account = db.DirectoryAccounts.Where(x => x.DirectoryId == directory).FirstOrDefault();
                if (db.AWSAccounts.Where(x => x.AccountId == diraccount.AccountId).FirstOrDefault().ADIntegrated)
                {
                    PortalConfiguration wsmc = db.PortalConfiguration.FirstOrDefault();
                    string domainUserName = wsmc.ADUser;
                    string domainPassword = wsmc.ADPwdDecrypted;
                    string domainName = wsmc.NetBiosName;
                    // Portal-wide AD credentials are used by default. When Forest is set, the
                    // directory's own account, password and NetBIOS domain are used instead.
                    if (wsmc.Forest)
                    {
                        domainUserName = account.Account;
                        domainPassword = account.PasswordDecrypted;
                        domainName = account.NetBios;
                    }


                    try
                    {
                        // FindByIdentity returns null for an unknown user. The resulting null
                        // access, or a null Enabled, throws and is caught by the outer catch,
                        // which returns true.
                        bool accessStatus = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Domain, domainName, domainUserName, domainPassword), userName).Enabled.Value;
                        return accessStatus;
                    }
                    catch (DirectoryServicesCOMException e)
                    {
                        Console.Write(e.Message);
                        // Directory COM errors are written to the console and the log file, then
                        // treated as enabled.
                        _amazonCoreService.WriteToFile("AC 9175 Error with AD " + e.Message);

                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }

        }

    }

}
