/*
 * Checks the report pages and their JSON and CSV feeds against rows written straight into the
 * shared database. Each test takes a fresh Key and builds its ids from it, then reads back only
 * the rows carrying that key, since rows from other tests share the same tables. Ws and Add build
 * and save workspaces and other entities, Get fetches pages as the admin, Json posts a feed's
 * filter form and parses the answer, and Row and Column pick out the seeded rows. Many tests seed
 * rows on both sides of a filter so the assertions pin down where its boundary lies.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Directory = Models.Directory;

namespace WSM.Tests;

[Collection("portal")]
public class ReportTests(PortalFixture portal)
{
    /// <summary>
    /// The AWS account id the fixture configured.
    /// </summary>
    const string Account = "123456789012";

    /// <summary>
    /// Eight hex characters from a new Guid, prefixed to ids so each test finds its own rows.
    /// </summary>
    static string Key() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Derives the displayed columns from the id, so expected cells can be written as C or u plus
    /// the id; set overrides fields afterwards.
    /// </summary>
    static DirectoryWorkspace Ws(string id, Action<DirectoryWorkspace> set = null)
    {
        var workspace = new DirectoryWorkspace { WorkSpId = id, ComputerName = "C" + id, Username = "u" + id, Account = Account, Region = "eu-west-1", State = "AVAILABLE", Updatetime = DateTime.Now };
        set?.Invoke(workspace);
        return workspace;
    }

    /// <summary>
    /// One short-lived context per call, and rows of different entity types go in a single
    /// SaveChanges.
    /// </summary>
    async Task Add(params object[] rows)
    {
        using var db = portal.Db();
        db.AddRange(rows);
        await db.SaveChangesAsync();
    }

    Task<string> Get(string url) => portal.Client.GetStringAsync(url);

    /// <summary>
    /// Posts the form as the admin and parses the whole answer as JSON.
    /// </summary>
    async Task<JsonNode> Json(string url, params (string, string)[] fields) =>
        JsonNode.Parse(await (await portal.Client.PostAsync(url, PortalFixture.Form(fields))).Content.ReadAsStringAsync());

    // The table row whose first cells are the given text ("" when the page has none).
    static string Row(string html, string first) => Regex.Match(html, $"<tr><td>{Regex.Escape(first)}</td>.*?</tr>").Value;

    /// <summary>
    /// Reads each element of the result array by its camel-case property name.
    /// </summary>
    static IEnumerable<string> Column(JsonNode json, string name) => json["result"].AsArray().Select(x => (string)x[name]);

    [Fact]
    public async Task WorkspacesReportListsTheTileFilteredRows()
    {
        var key = Key();
        // Two stopped rows and one available row, all three matched by the key search.
        await Add(Ws(key + "a", w => w.State = "STOPPED"), Ws(key + "b", w => w.State = "STOPPED"), Ws(key + "c"));
        var page = await Get("/Report/Workspaces?State=STOPPED&FilterTitle=Stopped");
        Assert.Contains("WorkSpaces Stopped", page);
        // The tile's State query becomes the hidden Filter.State field that the page's feed posts.
        Assert.Contains("name=\"Filter.State\" value=\"STOPPED\"", page);
        var json = await Json("/Workspaces/JsonWorkspaceData", ("Filter.State", "STOPPED"), ("Filter.Search", key),
            ("Filter.Sort", "Computer Name"), ("Filter.SortDir", "asc"), ("PageNumber", "1"), ("RecordsDisplayed", "100"));
        // Sorted ascending by computer name, which is C plus the id, so a comes before b; c is
        // dropped by the state filter.
        Assert.Equal(new[] { key + "a", key + "b" }, Column(json, "workSpId"));
    }

    async Task<string> SeedActivity()
    {
        // Four events for one user across two days, and one for a second user whose name contains
        // the first, which the username filter must still exclude.
        var user = "act" + Key();
        var day = new DateTime(2024, 3, 5);
        WorkspaceActivity At(string name, DateTime time, string activity) => new() { Username = name, ActivityTime = time, Activity = activity, ComputeTypeName = "C" + name };
        await Add(At(user, day.AddHours(9), "User Login"), At(user, day.AddHours(12), "idle detected"), At(user, day.AddHours(12.5), "User Login"),
            At(user, day.AddDays(1).AddHours(8), "User Logoff"), At("other" + user, day.AddHours(10), "User Login"));
        return user;
    }

    [Fact]
    public async Task UserActivityPagesTheRowsAndBreaksADayIntoPeriods()
    {
        var user = await SeedActivity();
        Assert.Contains($"<option value=\"{user}\">{user}</option>", await Get("/Report/UserActivity"));
        var json = await Json("/Report/UserActivityJson", ("Filter.Username", user), ("Filter.Sort", "ActivityTime"), ("PageNumber", "1"), ("RecordsDisplayed", "3"));
        // The second user's row is not counted, though its name contains the first user's name.
        Assert.Equal(4, (int)json["totalRecords"]);
        // Newest first, so a page of three leaves out the earliest login.
        Assert.Equal(new[] { "06/03/2024 08:00:00", "05/03/2024 12:30:00", "05/03/2024 12:00:00" }, Column(json, "activityTime"));
        // With no filter at all every user's rows are paged.
        Assert.True((int)(await Json("/Report/UserActivityJson", ("PageNumber", "1"), ("RecordsDisplayed", "3")))["totalRecords"] >= 5);
        var breakdown = await Get($"/Report/UserActivityBreakdown?username={user}&date=2024-03-05");
        // The seeded day is cut into periods from midnight: logged off until the 9:00 login,
        // active 3 hours until idle at 12:00, idle 30 minutes until the 12:30 login, then active
        // to the end of the day, 24:00 minus 12:30 giving 11:30, because the logoff falls on the
        // next day.
        Assert.Equal(new[] { "LoggedOff</td><td>00:00</td><td>09:00:00", "Active</td><td>09:00</td><td>03:00:00", "Idle</td><td>12:00</td><td>00:30:00", "Active</td><td>12:30</td><td>11:30:00" },
            Regex.Matches(breakdown, "<tr><td>(.*?)</td></tr>").Select(m => m.Groups[1].Value));
    }

    [Fact]
    public async Task UserActivityExportIsTheUsersCsvNewestFirst()
    {
        var user = await SeedActivity();
        var response = await portal.Client.GetAsync("/Report/GenerateUserActivityExport?username=" + user);
        Assert.Equal("text/csv", response.Content.Headers.ContentType.MediaType);
        Assert.StartsWith("UserActivity-", response.Content.Headers.ContentDisposition.FileName);
        var lines = (await response.Content.ReadAsStringAsync()).Trim().Split(Environment.NewLine);
        Assert.Equal("Id,ActivityDescription,ActivityTime,ComputeTypeName,Username", lines[0]);
        // Columns two and three are description and time, with rows running newest first.
        Assert.Equal(new[] { "User Logoff,06/03/2024 08:00:00", "User Login,05/03/2024 12:30:00", "idle detected,05/03/2024 12:00:00", "User Login,05/03/2024 09:00:00" },
            lines.Skip(1).Select(l => string.Join(",", l.Split(',')[1..3])));
        // Every row ends with the compute type name and the username that SeedActivity set.
        Assert.All(lines.Skip(1), l => Assert.EndsWith($",C{user},{user}", l));
    }

    /// <summary>
    /// hoursAgo counts back from now, so 24 lands on yesterday's date and 120 five days back.
    /// </summary>
    WsmLog Log(string message, LoggingSeverity severity, int hoursAgo) =>
        new() { Message = message, Severity = severity, LogDateTime = DateTime.Now.AddHours(-hoursAgo), User = "log-user" };

    [Fact]
    public async Task AuditLogIsAuditedAndListsInfoRowsInTheRange()
    {
        var key = Key();
        await Add(Log(key + " a", LoggingSeverity.Info, 0), Log(key + " b", LoggingSeverity.Info, 24), Log(key + " c", LoggingSeverity.Error, 1), Log(key + " d", LoggingSeverity.Info, 120));
        // The page defaults its from date to yesterday.
        Assert.Contains($"name=\"Filter.FromDate\" value=\"{DateTime.Today.AddDays(-1):yyyy-MM-dd}\"", await Get("/Report/AuditLog"));
        // Viewing the page writes an audit row naming the admin.
        Assert.Contains(portal.Db().WsmLogs, x => x.Message == "Audit Log Report Viewed" && x.User == PortalFixture.AdminEmail && x.EventName == "Administrator");
        var json = await Json("/Report/AuditLogJson", ("Filter.FromDate", $"{DateTime.Today.AddDays(-1):yyyy-MM-dd}"), ("Filter.ToDate", $"{DateTime.Today:yyyy-MM-dd}"),
            ("Filter.Search", key), ("Filter.Sort", "LogDateTime"), ("PageNumber", "1"), ("RecordsDisplayed", "100"));
        // a, from now, and b, from yesterday, are Info rows within yesterday to today and come
        // newest first; c is an Error and d is five days old.
        Assert.Equal(new[] { key + " a", key + " b" }, Column(json, "message"));
    }

    [Fact]
    public async Task ErrorLogListsWarningErrorAndCriticalRows()
    {
        var key = Key();
        await Add(Log(key + " a", LoggingSeverity.Warning, 24), Log(key + " b", LoggingSeverity.Error, 1), Log(key + " c", LoggingSeverity.Critical, 0), Log(key + " d", LoggingSeverity.Info, 0));
        Assert.Contains("ErrorLogJson", await Get("/Report/ErrorLog"));
        var json = await Json("/Report/ErrorLogJson", ("Filter.FromDate", $"{DateTime.Today.AddDays(-1):yyyy-MM-dd}"), ("Filter.ToDate", $"{DateTime.Today:yyyy-MM-dd}"),
            ("Filter.Search", key), ("Filter.Sort", "LogDateTime"), ("PageNumber", "1"), ("RecordsDisplayed", "100"));
        // Info row d is left out, and the rest come newest first: Critical now, Error an hour ago,
        // Warning a day ago.
        Assert.Equal(new[] { "Critical", "Error", "Warning" }, Column(json, "severity"));
    }

    // Both queries are T-SQL (their host is SQL Server): on PostgreSQL the page and its feed end in the error page.
    [Fact]
    public async Task CostEstimatorFailsOnPostgreSqlWithItsTSql()
    {
        var page = await portal.Client.GetAsync("/Report/CostEstimator");
        Assert.Equal(HttpStatusCode.InternalServerError, page.StatusCode);
        Assert.Contains("PostgresException", await page.Content.ReadAsStringAsync());
        var feed = await portal.Client.PostAsync("/Report/CostEstimatorJson", PortalFixture.Form(("Filter.Search", ""), ("PageNumber", "1"), ("RecordsDisplayed", "10")));
        Assert.Equal(HttpStatusCode.InternalServerError, feed.StatusCode);
        Assert.Contains("is not of type \"NpgsqlParameter\"", await feed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CostSummaryStoresTheMonthAndShowsTheCostHistory()
    {
        var key = Key();
        Hours H(string id, DateTime date, string from, string to, int hours, decimal total) => new()
        {
            WorkspaceID = key + id, DateFetched = date, InitialMode = from, NewMode = to, BillableHours = hours, TotalCost = total, MonthlyCost = 60, HourlyCost = 0.5m, InitialCost = 10
        };
        // a and b share the month's last fetch date and c is a day earlier; the month row counts 2
        // workspaces and sums 40 plus 200 to 240 hours and 30 plus 80 to 110.00, so c's 500 hours
        // and 900 are not included.
        await Add(H("a", new DateTime(2021, 3, 31, 6, 0, 0), "ALWAYS_ON", "AUTO_STOP", 40, 30), H("b", new DateTime(2021, 3, 31), "AUTO_STOP", "AUTO_STOP", 200, 80),
            H("c", new DateTime(2021, 3, 30), "AUTO_STOP", "AUTO_STOP", 500, 900));
        var page = await Get("/Report/CostSummary");
        Assert.StartsWith("<tr><td>2021-03</td><td>2</td><td>240</td><td>110.00</td><td>20.00</td><td>90.00</td><td>1</td><td>2</td><td>0</td><td>240</td>", Row(page, "2021-03"));
        // Loading the page leaves one stored summary for the month.
        Assert.Single(portal.Db().CostSummaries, x => x.Year == 2021 && x.Month == 3);
        // The stand-in's cost records: Amazon WorkSpaces 5, 36 and 67 days ago, AppStream (filtered out) 36 days ago.
        foreach (var (days, cost) in new[] { (5, "61.20"), (36, "118.75"), (67, "109.40") })
            Assert.Contains($"<tr><td>{DateTime.Today.AddDays(-days):yyyy-MM}</td><td>{cost}</td></tr>", page);
        Assert.Contains("Amazon AppStream", page);
    }

    [Fact]
    public async Task UnusedWorkspacesListsThoseIdleForTheDays()
    {
        var key = Key();
        await Add(new Directory { DirectoryId = "d-" + key, AccountId = Account, DirectoryRegion = "eu-west-1" });
        await Add(Ws(key + "a", w => (w.LastConnect, w.CreateDate, w.DirectoryId) = (DateTime.Now.AddDays(-60), DateTime.Now.AddDays(-100), "d-" + key)),
            Ws(key + "b", w => (w.CreateDate, w.DirectoryId) = (DateTime.Now.AddDays(-90), "d-" + key)),
            Ws(key + "c", w => (w.LastConnect, w.CreateDate) = (DateTime.Now.AddDays(-2), DateTime.Now.AddDays(-100))));
        // a last connected 60 days ago, b never connected and was created 90 days ago, c connected
        // 2 days ago; with days=30 only a and b are listed.
        var page = await Get("/Report/UnusedWorkspaces?days=30");
        // The AD "enabled" look-up is Windows-only; its failure counts as enabled.
        Assert.Equal($"<tr><td>{key}a</td><td>C{key}a</td><td>u{key}a</td><td>{DateTime.Now.AddDays(-60):yyyy-MM-dd}</td><td>AVAILABLE</td><td></td><td>Yes</td><td>No</td></tr>", Row(page, key + "a"));
        // b's last-connect cell is empty.
        Assert.EndsWith("<td></td><td>AVAILABLE</td><td></td><td>Yes</td><td>No</td></tr>", Row(page, key + "b"));
        Assert.Empty(Row(page, key + "c"));
    }

    [Fact]
    public async Task UnderprovisionedListsAlertedWorkspacesAtTheHighThresholds()
    {
        var key = Key();
        // a is high only in AP and b only in AM, at exactly 99, so either value alone lists a row
        // and 99 itself counts; c is high in both but has no alerts and stays out.
        await Add(Ws(key + "a", w => (w.AP, w.AM, w.AlertCount) = (99.5, 10, 2)), Ws(key + "b", w => (w.AP, w.AM, w.AlertCount) = (5, 99, 5)),
            Ws(key + "c", w => (w.AP, w.AM, w.AlertCount) = (99.5, 99, 0)));
        var page = await Get("/Report/Underprovisioned");
        Assert.Equal($"<tr><td>{key}b</td><td>u{key}b</td><td></td><td>5</td><td>99</td><td>5</td></tr>", Row(page, key + "b"));
        // b, with five alerts, comes before a, with two.
        Assert.True(page.IndexOf(Row(page, key + "b")) < page.IndexOf(Row(page, key + "a")));
        Assert.Empty(Row(page, key + "c"));
    }

    [Fact]
    public async Task OverprovisionedListsAlertedWorkspacesAtBothLowThresholds()
    {
        var key = Key();
        // a and b are at or below 1 in both AP and AM, while c has AM 5, so one low value alone is
        // not enough.
        await Add(Ws(key + "a", w => (w.AP, w.AM, w.AlertCount) = (0.5, 1, 1)), Ws(key + "b", w => (w.AP, w.AM, w.AlertCount) = (1, 0.2, 3)),
            Ws(key + "c", w => (w.AP, w.AM, w.AlertCount) = (0.5, 5, 2)));
        var page = await Get("/Report/Overprovisioned");
        Assert.Equal($"<tr><td>{key}a</td><td>u{key}a</td><td></td><td>0.5</td><td>1</td><td>1</td></tr>", Row(page, key + "a"));
        Assert.NotEmpty(Row(page, key + "b"));
        Assert.Empty(Row(page, key + "c"));
    }

    [Fact]
    public async Task OrphanedListsOrphanedAndAdDisabledWorkspaces()
    {
        var key = Key();
        // a is orphaned and b disabled in AD, either one listing a row; c is neither.
        await Add(Ws(key + "a", w => w.Orphaned = true), Ws(key + "b", w => w.ADEnabled = false), Ws(key + "c", w => w.ADEnabled = true));
        var page = await Get("/Report/Orphaned");
        Assert.EndsWith("<td>Yes</td><td>Yes</td><td>AVAILABLE</td></tr>", Row(page, key + "a"));
        Assert.EndsWith("<td>No</td><td>No</td><td>AVAILABLE</td></tr>", Row(page, key + "b"));
        Assert.Empty(Row(page, key + "c"));
    }

    // The directory search is Windows-only (System.DirectoryServices); its failure is swallowed.
    [Fact]
    public async Task ComputerObjectsReportIsEmptyWhereTheDirectoryCannotBeSearched()
    {
        var key = Key();
        // A directory with an OU and a service account and one workspace in it, so the report has
        // a directory to search.
        await Add(new Directory { DirectoryId = "d-" + key, AccountId = Account, DirectoryRegion = "eu-west-1", DirectoryOU = "OU=WorkSpaces,DC=corp,DC=example,DC=com" },
            new DirectoryAccount { DirectoryId = "d-" + key, NetBios = "CORP", Account = "svc", PasswordDecrypted = "Service-Passw0rd" }, Ws(key + "a", w => w.DirectoryId = "d-" + key));
        Assert.Contains("No computer objects found", await Get("/Report/ComputeObjectsNoWorkspace?ping=true"));
    }

    [Fact]
    public async Task TagReportShowsEachTagAsAColumn()
    {
        var key = Key();
        var (a, b) = (Ws(key + "a"), Ws(key + "b"));
        // The tag name carries the key, so its column header belongs to this test alone; c has no
        // tag.
        await Add(new PortalTag { WorkSpace = a, TagName = "Dept" + key, TagValue = "Finance" }, new PortalTag { WorkSpace = b, TagName = "Dept" + key, TagValue = "Sales" }, Ws(key + "c"));
        var page = await Get("/Report/TagReport");
        Assert.Contains($"<th>Dept{key}</th>", page);
        Assert.Contains("<td>Finance</td>", Row(page, key + "a"));
        Assert.Contains("<td>Sales</td>", Row(page, key + "b"));
        // The untagged row shows no tag value.
        Assert.DoesNotContain("Finance", Row(page, key + "c"));
    }

    [Fact]
    public async Task BundleImageNamesTheImageBehindEachBundle()
    {
        var key = Key();
        // b1 points at a named image, b2 at an image without a name, and b3 has no bundle row.
        await Add(new Bundle { BundleId = "b1" + key, Region = "eu-west-1", ImageId = "i1" + key }, new Bundle { BundleId = "b2" + key, Region = "eu-west-1", ImageId = "i2" + key },
            new Image { ImageId = "i1" + key, Name = "Gold" + key }, new Image { ImageId = "i2" + key },
            Ws(key + "a", w => w.BundleId = "b1" + key), Ws(key + "b", w => w.BundleId = "b2" + key), Ws(key + "c", w => w.BundleId = "b3" + key));
        var page = await Get("/Report/BundleImage");
        // The image name is shown when set, otherwise the image id, and an empty cell when the
        // bundle is unknown.
        Assert.EndsWith($"<td>b1{key}</td><td>Gold{key}</td></tr>", Row(page, key + "a"));
        Assert.EndsWith($"<td>b2{key}</td><td>i2{key}</td></tr>", Row(page, key + "b"));
        Assert.EndsWith($"<td>b3{key}</td><td></td></tr>", Row(page, key + "c"));
    }

    [Fact]
    public async Task WorkspaceQuotasStoresTheLimitsAndTheShareInUse()
    {
        var key = Key();
        // Region rows persist across tests, so eu-west-1 is added only if it is absent.
        if (!portal.Db().Regions.Any(x => x.SystemName == "eu-west-1"))
            await Add(new Region { RegionName = "Ireland", SystemName = "eu-west-1" });
        await Add(Ws(key + "a", w => w.ComputeTypeName = "GRAPHICS"), Ws(key + "b", w => w.ComputeTypeName = "GRAPHICS"),
            Ws(key + "c", w => (w.ComputeTypeName, w.Region) = ("GRAPHICS", "us-east-1")));
        // Counted from the database because graphics rows left by earlier tests in the same
        // account and region also count, while c sits in another region; with 4 such rows the
        // expected share is 100 / 20 * 4 = 20.
        var graphics = portal.Db().DirectoryWorkspaces.Count(x => x.Account == Account && x.Region == "eu-west-1" && x.ComputeTypeName == "GRAPHICS");
        var page = await Get("/Report/WorkspaceQuotas");
        // Stand-in quotas: WorkSpaces 1000, Graphics 20, GraphicsPro 10, Standby 50; used % = 100 / quota * count, rounded up.
        Assert.Matches($"^<tr><td>{Account}</td><td>eu-west-1</td><td>1000</td><td>\\d+</td><td>20</td><td>{(int)Math.Ceiling(100 / 20.0 * graphics)}</td><td>10</td>", Row(page, Account + "</td><td>eu-west-1"));
        // Loading the page stores the quotas for the account and region once.
        Assert.Single(portal.Db().ServiceQuotas, x => x.Account == Account && x.Region == "eu-west-1" && x.GraphicsWs == 20 && x.StandbyWs == 50);
    }

    [Fact]
    public async Task RunningHoursListsTheUsersScopedWorkspacesLongestFirst()
    {
        var key = Key();
        // Role and user are made through the app's own Identity managers inside a scope, as both
        // are scoped services; the role carries only a Directory claim.
        using (var scope = portal.Services.CreateScope())
        {
            var role = new IdentityRole("Runners" + key);
            await scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>().CreateAsync(role);
            await scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>().AddClaimAsync(role, new Claim("Directory", "d-" + key));
            var users = scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>();
            var user = new WsmUser { UserName = key + "@portal.example", Email = key + "@portal.example" };
            await users.CreateAsync(user, "Runner-Passw0rd!");
            await users.AddToRoleAsync(user, role.Name);
        }
        await Add(Ws(key + "a", w => (w.Uptime, w.DirectoryId) = ("3 days", "d-" + key)), Ws(key + "b", w => (w.Uptime, w.DirectoryId) = ("8 days", "d-" + key)),
            Ws(key + "c", w => w.Uptime = "9 days"));
        // Signed in as the new user rather than the admin, so the role's directory scope applies.
        var page = await (await portal.SignIn(key + "@portal.example", "Runner-Passw0rd!")).GetStringAsync("/Report/RunningHours");
        // Only b and a appear, b with 8 days before a with 3; c has the longest uptime but lies
        // outside the directory.
        Assert.Equal(new[] { key + "b", key + "a" }, Regex.Matches(page, "<tr><td>(.*?)</td>").Select(m => m.Groups[1].Value));
        Assert.Contains("<td>8 days</td>", Row(page, key + "b"));
    }

    [Fact]
    public async Task RecommendationsListAlertedWorkspacesBeyondTenEitherWay()
    {
        var key = Key();
        // a and b have more than ten alerts either way and an alert time; c has twelve alerts but
        // no alert time, and d only five.
        await Add(Ws(key + "a", w => (w.AlertCount, w.AutoChangeAlertTime, w.ChangeTypeTo) = (12, DateTime.Now, "POWER")), Ws(key + "b", w => (w.AlertCount, w.AutoChangeAlertTime) = (-11, DateTime.Now)),
            Ws(key + "c", w => w.AlertCount = 12), Ws(key + "d", w => (w.AlertCount, w.AutoChangeAlertTime) = (5, DateTime.Now)));
        var page = await Get("/Report/Recommendations");
        Assert.StartsWith($"<tr><td>{key}a</td><td>u{key}a</td><td></td><td>12</td><td>POWER</td>", Row(page, key + "a"));
        Assert.Contains("<td>-11</td>", Row(page, key + "b"));
        Assert.Empty(Row(page, key + "c") + Row(page, key + "d"));
    }

    [Fact]
    public async Task WorkspaceProvisioningCountsEachDayOfTheMonth()
    {
        var key = Key();
        // Year and Month are copied from the log time.
        WorkspaceProvisionLog P(string id, DateTime at, bool creation) => new() { WorkspaceId = key + id, LogDate = at, Year = at.Year, Month = at.Month, Creation = creation, Deletion = !creation, Username = "u" + key };
        // On the 3rd a and b are created and b is deleted, on the 10th c is deleted, and d falls
        // in the next month.
        await Add(P("a", new DateTime(2019, 2, 3, 9, 0, 0), true), P("b", new DateTime(2019, 2, 3, 10, 0, 0), true), P("b", new DateTime(2019, 2, 3, 17, 0, 0), false),
            P("c", new DateTime(2019, 2, 10, 8, 0, 0), false), P("d", new DateTime(2019, 3, 1, 8, 0, 0), true));
        var page = await Get("/Report/WorkspaceProvisioning?date=2019-02-14");
        Assert.Contains("February 2019", page);
        // A mid-month date selects the whole month: one row per day, 28 for this February.
        Assert.Equal(28, Regex.Matches(page, "<tr><td>2019-02-\\d\\d</td><td>").Count);
        // The 3rd counts two creations and one deletion.
        Assert.Contains("<tr><td>2019-02-03</td><td>2</td><td>1</td></tr>", page);
        Assert.Contains("<tr><td>2019-02-10</td><td>0</td><td>1</td></tr>", page);
        Assert.DoesNotContain(key + "d", page);
    }

    [Fact]
    public async Task LocationReportCountsWorkspacesPerCachedRegion()
    {
        var key = Key();
        // Two cached addresses map to one region and a third to a region no workspace uses; c's
        // address has no cache entry.
        await Add(new IpLocationCache { IpAddress = key + ".1", Region = "Region" + key, Country = "Testland" }, new IpLocationCache { IpAddress = key + ".2", Region = "Region" + key, Country = "Testland" },
            new IpLocationCache { IpAddress = key + ".4", Region = "Unused" + key, Country = "Testland" },
            Ws(key + "a", w => w.LoginIpAddress = key + ".1"), Ws(key + "b", w => w.LoginIpAddress = key + ".2"), Ws(key + "c", w => w.LoginIpAddress = key + ".3"));
        var page = await Get("/Report/LocationReport");
        // The region summary counts a and b together.
        Assert.Contains($"<tr><td>Region{key}</td><td>Testland</td><td>2</td></tr>", page);
        Assert.Contains($"<tr><td>{key}.1</td><td>Region{key}</td><td>Testland</td>", page);
        // An address with no cache entry is left out rather than shown blank, and a region with no
        // workspace gets no row.
        Assert.DoesNotContain(key + ".3", page);
        Assert.DoesNotContain("Unused" + key, page);
    }

    [Fact]
    public async Task UsageAnalyserRecommendsFromTheProjectedHours()
    {
        var key = Key();
        var day = new DateTime(2021, 4, 10);
        Hours H(string id, string from, string to, int hours, bool optimiser = true) => new()
        {
            WorkspaceID = key + id, Directory = "d-" + key, DateFetched = day, InitialMode = from, NewMode = to, BillableHours = hours, UsageThreshold = 80, DorlafenCostOptimiser = optimiser
        };
        // c has the optimiser flag off, so it stays out of both tables.
        await Add(new Directory { DirectoryId = "d-" + key, AccountId = Account, DirectoryRegion = "eu-west-1" }, H("a", "ALWAYS_ON", "ALWAYS_ON", 20), H("b", "AUTO_STOP", "AUTO_STOP", 50), H("c", "AUTO_STOP", "AUTO_STOP", 70, false),
            Ws(key + "a", w => w.DirectoryId = "d-" + key), Ws(key + "b", w => w.DirectoryId = "d-" + key), Ws(key + "c", w => w.DirectoryId = "d-" + key));
        var page = await Get("/Report/UsageAnalyser");
        Assert.Contains("Dry run", page);
        // Fetched on the tenth day, 20 and 50 hours are projected at three times that, 60 and 150;
        // 60 is below the UsageThreshold of 80, so a moves to AUTO_STOP, and 150 is above it, so b
        // moves to ALWAYS_ON.
        Assert.Contains($"<tr><td>{key}a</td><td>Change Mode to AUTO_STOP.  Projected use for month is 60 hours.</td></tr>", page);
        Assert.Contains($"<tr><td>{key}b</td><td>Change Mode to ALWAYS_ON. Projected use for month is 150 hours.</td></tr>", page);
        // The fetched-hours table shows b's stored row as it was saved.
        Assert.StartsWith($"<tr><td>{key}b</td><td>d-{key}</td><td>2021-04-10</td><td>AUTO_STOP</td><td>AUTO_STOP</td><td>50</td>", Row(page, key + "b</td><td>d-" + key));
        Assert.DoesNotContain(key + "c", page);
    }
}
