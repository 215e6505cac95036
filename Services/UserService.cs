/*
 * Reads and writes user-related data with Entity Framework Core. Every method creates its own
 * context from the injected factory and disposes it before returning, so calls share no tracked
 * entities and need no particular order. It covers user and role lookup, per-user tile settings,
 * workspace details with termination dates, recent resource stats, filtered and paged activity
 * lists, exports, and joins between workspace login IPs and cached IP locations.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using Utilities.Helper;

namespace Services;

public class UserService : IUserService
{
    /// <summary>
    /// Only the factory is kept, so each operation opens a new short-lived context rather than
    /// reusing one across calls.
    /// </summary>
    private IDbContextFactory<WsmContext> _contextFactory { get; set; }

    public UserService(IDbContextFactory<WsmContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public WsmUser GetUser(string userId)
    {
        using (var dbContext = _contextFactory.CreateDbContext())
        {
            // Returns null when no user has this id.
            var user = dbContext.Users.FirstOrDefault(x => x.Id == userId);
            return user;
        }
    }

    /// <summary>
    /// Get the Roles for the User
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public List<string> GetRoles(string userId)
    {
        using (var dbContext = _contextFactory.CreateDbContext())
        {

            // The role ids are loaded into memory first, and the following Contains is sent to the
            // database as a list filter. A user with no roles gets an empty list.
            var userRoles = dbContext.UserRoles.Where(x => x.UserId == userId).Select(x => x.RoleId).ToList();

            return dbContext.Roles.Where(x => userRoles.Contains(x.Id)).Select(x => x.Name).ToList();
        }
    }

    public UserTileConfiguration GetUserTileConfiguration(string userId)
    {
        using (var dbContext = _contextFactory.CreateDbContext())
        {
            // Returns null when the user has no saved configuration.
            var tileConfigurations = dbContext.UserTileConfigurations.FirstOrDefault(x=>x.UserId==userId);

            return tileConfigurations;
        }
    }

    public UserTileConfiguration CreateDefaultTileConfiguration(string userId)
    {
        using (var dbContext = _contextFactory.CreateDbContext())
        {
            // Every tile flag starts as true, so a new configuration shows all tiles.
            var config = new UserTileConfiguration { UserId = userId, Healthy = true, AlwaysOn = true, DisabledUser = true, AutoStop = true, AvailableIPs = true, Connected = true, Licenses = true, Orphaned = true, OutStandingTasks = true, Stopped = true, UnHealthy = true, Unused = true, Disconnects = true, StandbyWorkSpaces = true };

            dbContext.UserTileConfigurations.Add(config);

            dbContext.SaveChanges();

            return config;
        }
    }

    public void UpdateUserTileConfiguration(UserTileConfiguration request)
    {
        using (var dbContext = _contextFactory.CreateDbContext())
        {
            // Update marks every property of the passed object as modified, so fields left at
            // their defaults in the request overwrite the stored values.
            dbContext.UserTileConfigurations.Update(request);
            dbContext.SaveChanges();
        }
    }

    public async Task<List<UserInfoDto>> GetWorkspaceInformation(string username)
    {
        var result = new List<UserInfoDto>();
        using (var db = _contextFactory.CreateDbContext())
        {
            var userWorkspaces = await db.DirectoryWorkspaces.Where(x => x.Username == username).ToListAsync();
            foreach (var workspace in userWorkspaces)
            {
                // A separate query runs for each workspace. It finds the first task for that
                // workspace at either termination step, and its ActionDateTime later becomes the
                // row's TerminationDate.
                var workspaceTask = await db.PortalTasks.FirstOrDefaultAsync(x =>
                    x.workspaceid == workspace.WorkSpId &&
                    (x.Step == (int)WorkspaceStep.PORTAL_WORKSPACE_NEED_TERMINATION ||
                     x.Step == (int)WorkspaceStep.PORTAL_WORKSPACE_TERMINATED_ID));
                var row = new UserInfoDto
                {
                    UserName = username,
                    WorkSpaceId = workspace.WorkSpId,
                    LastActivity = workspace.LastConnect,
                    SecondaryWorkSpace = workspace.SecondaryWorkSpace,
                    CreatedDate = workspace.CreateDate,
                    State = workspace.State,
                    ComputerName = workspace.ComputerName,
                    RegistrationCode = workspace.RegCode

                };
                // If the workspace's directory has a non-blank connection alias, it replaces the
                // workspace registration code in the row. Otherwise the workspace's own code
                // stays.
                var directory = await db.Directories.FirstOrDefaultAsync(x => x.DirectoryId == workspace.DirectoryId);
                if (directory != null)
                {
                    if (!string.IsNullOrWhiteSpace(directory.ConnectionAlias))
                    {
                        row.RegistrationCode = directory.ConnectionAlias; 
                    }
                }
                // When no termination task exists, TerminationDate keeps its default value.
                if (workspaceTask != null)
                {
                    row.TerminationDate = workspaceTask.ActionDateTime;
                }
                result.Add(row);
            }
        }



        return result;

    }
    public async Task<List<UserInfo24Dto>> Get24HourActivity()
    {
        // This covers a rolling 24 hours back from the current local time, not the previous
        // calendar day.
        var fromDate = DateTime.Now.AddDays(-1);
        using (var db = _contextFactory.CreateDbContext())
        {


            return await db.Stats.Where(x => x.Updatetime >= fromDate)
                .Select(x => new UserInfo24Dto
                {
                    UserName = x.Username,
                    ComputerName = x.ComputeTypeName,
                    Timestamp = x.Updatetime,
                    Processor = x.ProcessorInUse,
                    Memory = x.MemoryInUse
                }).ToListAsync();
        }



      
    }

    public async Task<List<WorkspaceActivity>> GetUserActivityData(string username, DateTime date)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // Comparing only the Date parts matches every activity on that day, whatever its time.
            // The results come back oldest first.
            return await db.Activities.Where(x => x.Username == username && x.ActivityTime.Date == date.Date).OrderBy(x=>x.ActivityTime).ToListAsync();
        }
    }

    public async Task<WsmPaginatedResponse<ActivityDto>> GetFilteredOrderedUserActivityList(UserActivityDataRequest request)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            var result = new WsmPaginatedResponse<ActivityDto>();
            var query = db.Activities.AsQueryable();
            // Search is a substring match against the username, activity text or compute type
            // name. A row matching any one of them is kept.
            if (!string.IsNullOrEmpty(request?.Filter?.Search))
            {
                query = query.Where(x => x.Username.Contains(request.Filter.Search)
                                         || x.Activity.Contains(request.Filter.Search)
                                         || x.ComputeTypeName.Contains(request.Filter.Search));
            }
            // Like the search check above, this skips the filter when Filter is missing.
            if (!string.IsNullOrEmpty(request.Filter?.Username))
            {
                query = query.Where(x => x.Username == request.Filter.Username);
            }

            // Sort "Username" orders by username, ascending only when SortDir is exactly "asc" and
            // descending otherwise. Any other non-empty Sort orders by newest activity first. With
            // no Sort, no ordering is applied.
            if (!string.IsNullOrEmpty(request.Filter?.Sort))
            {
                if (request.Filter.Sort == "Username")
                {
                    query = request.Filter.SortDir == "asc" ? query.OrderBy(x => x.Username) : query.OrderByDescending(x=>x.Username);
                }
                else
                {
                    query = query.OrderByDescending(x => x.ActivityTime);
                }
                
            }
           
                 
            // The count runs on the filtered query before paging, so TotalRecords is the number of
            // matches across all pages.
            result.TotalRecords = query.Count();
            result.RecordsDisplayed = request.RecordsDisplayed;
            result.PageNumber = request.PageNumber;
            // Pages start at 1. For example, PageNumber 3 with RecordsDisplayed 10 skips 20 rows
            // and takes the next 10.
            var data = await query.Skip((request.PageNumber - 1) * request.RecordsDisplayed).Take(request.RecordsDisplayed).Select(x=> new ActivityDto
            {
                ActivityDescription = x.Activity,
                ActivityTime = x.ActivityTime.ToString("dd/MM/yyyy HH:mm:ss"),
                ComputeTypeName = x.ComputeTypeName,
                Username = x.Username,
                Id = x.Id
            }).ToListAsync();
            result.Result = data;
            return result;
        }

          
    }
    public async Task<List<ActivityDto>> GetActivityForExport(string username)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            var query = db.Activities.AsQueryable();
           
            // An empty or null username skips the filter, so every activity is exported, newest
            // first.
            if (!string.IsNullOrEmpty(username))
            {
                query = query.Where(x => x.Username == username);
            }

            query = query.OrderByDescending(x => x.ActivityTime);

            

            return await query.Select(x => new ActivityDto
            {
                ActivityDescription = x.Activity,
                ActivityTime = x.ActivityTime.ToString("dd/MM/yyyy HH:mm:ss"),
                ComputeTypeName = x.ComputeTypeName,
                Username = x.Username,
                Id = x.Id
            }).ToListAsync();
        }

          
    }

    public async Task<List<string>> GetActivityUsers()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // Each username appears once, sorted alphabetically.
            var list = await db.Activities.Select(x => x.Username).Distinct().OrderBy(x=>x).ToListAsync<string>();
            return list;
        }
          
    }

    public async Task<List<IpLocationCache>> GetLocationCacheData()
    {

        using (var db = _contextFactory.CreateDbContext())
        {

            // This is an inner join, so workspaces whose login IP has no cache entry are left out.
            // An IP shared by several workspaces produces one row per workspace.
            return await db.DirectoryWorkspaces
            .Join(
                db.LocationCaches,
                workspace => workspace.LoginIpAddress,
                location => location.IpAddress,
                (workspace, location) => new IpLocationCache
                {
                    IpAddress = workspace.LoginIpAddress,
                    Region = location.Region,
                    Country = location.Country,
                    Latitude = location.Latitude,
                    Longitude = location.Longitude
                }
            )
            .ToListAsync();
            
        }
    }

    public async Task<List<LocationRegionTotal>> GetLocationSummaryCount()
    {

        using (var db = _contextFactory.CreateDbContext())
        {

            // Rows are grouped by region and country pair. Each Count is the number of
            // workspace-to-location matches for that pair, and the busiest locations come first.
            return await db.LocationCaches
            .Join(
                db.DirectoryWorkspaces,
                location => location.IpAddress,
                workspace => workspace.LoginIpAddress,
                (location, workspace) => new { location.Region, location.Country }
            )
            .GroupBy(l => new { l.Region, l.Country })
            .Select(group => new LocationRegionTotal
            {
                Region = group.Key.Region,
                Country = group.Key.Country,
                Count = group.Count()
            })
            .OrderByDescending(x=>x.Count)
            .ToListAsync<LocationRegionTotal>();
            
        }
    }
}
