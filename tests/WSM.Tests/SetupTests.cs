/*
 * Tests for the setup, sign-in, licence, upgrade and restart pages of a portal host that already
 * holds one PortalConfiguration row. portal.Client passes the super admin checks and
 * portal.Anonymous sends no sign-in. Tests that need an unconfigured portal go through
 * WithoutConfiguration, which deletes the row and reinserts it in finally. The licence test edits
 * two columns and writes the old values back, so the shared row is intact for the next test. The
 * OpenID Connect test builds its own database and host, so the shared database keeps its
 * configuration.
 */
using System.Net;
using System.Security.Claims;
using Hangfire;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Authentication;
using Models.Context;
using Npgsql;
using WSM.Helpers;

namespace WSM.Tests;

/// <summary>
/// Joining the "portal" xUnit collection gives this class the shared fixture instance and keeps it
/// from running in parallel with other classes in that collection.
/// </summary>
[Collection("portal")]
public class SetupTests(PortalFixture portal)
{
    [Fact]
    public async Task SetupPagesAnswerBeforeTheConfigurationIsWritten() => await WithoutConfiguration(async () =>
    {
        // The anonymous client can open these setup pages only while no configuration row exists.
        Assert.Contains("Portal setup", await portal.Anonymous.GetStringAsync("/Setup/"));
        var database = await portal.Anonymous.GetStringAsync("/Setup/Database");
        Assert.Contains("Database status: Complete", database);
        Assert.Contains("action=\"/Setup/ImportDatabase\"", database);
        Assert.Contains("The database is ready.", await portal.Anonymous.GetStringAsync("/Setup/ValidateDatabase"));
        Assert.Contains("The portal is not configured yet.", await portal.Anonymous.GetStringAsync("/Setup/CheckConfiguration"));
        // The structure exists already: the runner answers with the database's message.
        Assert.Contains("already exists", await portal.Anonymous.GetStringAsync("/Setup/MigrateDatabase"));
    });

    [Fact]
    public async Task ImportDatabaseRunsMigrationSqlWhichOnlySqlServerRuns()
    {
        // The import depends on Migration.sql being present in the host's content root.
        Assert.True(File.Exists(Path.Combine(portal.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "Migration.sql")));
        var form = PortalFixture.Form(("OldDatabaseName", "Portal"), ("NewDatabaseName", portal.Database));
        // Once configured, only a super admin imports or migrates.
        Assert.Equal("/Identity/Account/AccessDenied", (await portal.Anonymous.PostAsync("/Setup/ImportDatabase", form)).Path());
        Assert.Equal("/Identity/Account/AccessDenied", (await portal.Anonymous.GetAsync("/Setup/MigrateDatabase")).Path());
        // The signed-in super admin gets past the check, and the import then fails and shows its
        // problem message.
        var html = await (await portal.Client.PostAsync("/Setup/ImportDatabase", form)).Content.ReadAsStringAsync();
        Assert.Contains("There was a problem importing the data", html);
        await using var db = portal.Db();
        // AutoDeleteEnabledDate still matches the fixture's value, so the failed import left the
        // configuration row unchanged.
        Assert.Equal(portal.Configuration.AutoDeleteEnabledDate, (await db.PortalConfiguration.SingleAsync()).AutoDeleteEnabledDate);
    }

    [Fact]
    public async Task AdminAccountIsSetUpAndAnEmptyEmailShowsTheModelError()
    {
        Assert.Contains("The super admin account is set up.", await portal.Anonymous.GetStringAsync("/Setup/Authentication"));
        using (var scope = portal.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>();
            // Two accounts hold SuperAdmin: the fixture's admin and a second fixed account.
            Assert.True(await users.IsInRoleAsync(await users.FindByEmailAsync(PortalFixture.AdminEmail), "SuperAdmin"));
            Assert.True(await users.IsInRoleAsync(await users.FindByEmailAsync("superadmin@portal.example"), "SuperAdmin"));
        }

        // An empty Email fails model validation, so the page comes back with the required-field
        // message and no account is created.
        var response = await portal.Anonymous.PostAsync("/Setup/CreateAdminAccount", PortalFixture.Form(("FirstName", "Eve"), ("LastName", "Admin"), ("Email", ""), ("Password", "Admin-Passw0rd!")));
        Assert.Contains("The Email field is required.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CreateConfigurationIsRefusedWhileTheLicenceServerIsUnreachable() => await WithoutConfiguration(async () =>
    {
        var form = await portal.Anonymous.GetStringAsync("/Setup/Configuration");
        // The configuration form is prefilled with the account number.
        Assert.Contains("name=\"Account\" type=\"text\" value=\"123456789012\"", form);

        // Every field is filled in, so only the licence check can refuse this post.
        var response = await portal.Anonymous.PostAsync("/Setup/CreateConfiguration", PortalFixture.Form(("Id", Guid.NewGuid().ToString()), ("Account", "123456789012"),
            ("Region", "eu-west-1"), ("NetBiosName", "CORP"), ("FQDN", "corp.example.com"), ("DefaultUserOU", "OU=Users,DC=corp"), ("ADUser", "svc"), ("ADPwdDecrypted", "pw")));

        Assert.Contains("Unable to validate license key", await response.Content.ReadAsStringAsync());
        await using var db = portal.Db();
        // A refused post writes no configuration row, and the finally block in
        // WithoutConfiguration then restores the saved one.
        Assert.False(await db.PortalConfiguration.AnyAsync());
    });

    [Fact]
    public async Task SignInCarriesTheRoleClaimsAndPoliciesFollowThem()
    {
        // Admin appears in both permission arrays, yet the assertions below expect two role claims
        // and each permission value only once.
        var (user, client) = await UserSeed.SignedIn(portal, [Permissions.Navigation.Admin, Permissions.Navigation.Reports], [Permissions.Navigation.Admin]);
        using (var scope = portal.Services.CreateScope())
        {
            var principal = await scope.ServiceProvider.GetRequiredService<IUserClaimsPrincipalFactory<WsmUser>>().CreateAsync(user);
            Assert.Equal("Dana Lee", principal.FindFirstValue("Name"));
            Assert.Equal(user.samAccountName, principal.FindFirstValue("samAccountName"));
            Assert.Equal(2, principal.FindAll(ClaimTypes.Role).Count());
            // The values are sorted before the comparison, so claim order does not matter.
            Assert.Equal([Permissions.Navigation.Admin, Permissions.Navigation.Reports], principal.FindAll("Permission").Select(c => c.Value).Order());
        }

        // Holding the Admin permission opens the dashboard, while Regions is denied to this user,
        // and the super admin client still reaches the dashboard.
        Assert.Contains("<h1>Dashboard</h1>", await client.GetStringAsync("/Admin/Index"));
        Assert.Equal("/Identity/Account/AccessDenied", (await client.GetAsync("/Resource/Regions")).RequestMessage.RequestUri.AbsolutePath);
        Assert.Equal("/Admin/Index", (await portal.Client.GetAsync("/Admin/Index")).RequestMessage.RequestUri.AbsolutePath);
    }

    [Fact]
    public async Task OpenIdConnectSignInIsAddedWhenTheStoredConfigurationEnablesIt()
    {
        // A separate database lets the OIDC-enabled configuration exist without touching the
        // shared row the other tests use.
        var name = portal.Database + "_oidc";
        var connection = $"{PortalFixture.Server};Database={name}";
        await portal.CreateDatabase(name);
        try
        {
            // The migration runner builds the schema in the new database before the row is
            // inserted.
            await new MigrationRunner(portal.Services.GetRequiredService<IWebHostEnvironment>()).RunMigrationAsync(connection);
            await using (var db = new WsmContext(new DbContextOptionsBuilder<WsmContext>().UseNpgsql(connection).Options))
            {
                db.PortalConfiguration.Add(new PortalConfiguration
                {
                    Id = Guid.NewGuid(), AccountId = "123456789012", Region = "eu-west-1", ServiceUpdateFrequency = 15, WorkSpaces = true, DisableScheduler = true,
                    OIDCAuthentication = true, Authority = "https://127.0.0.1:1/", ClientId = "portal", LoginButtonName = "Corp SSO",
                });
                await db.SaveChangesAsync();
            }
            // The new host reads the stored row at startup, and with OIDCAuthentication set it
            // offers the OpenIdConnect scheme.
            using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseEnvironment("Development").UseSetting("ConnectionStrings:DefaultConnection", connection));
            var client = factory.CreateClient();

            var login = await client.GetStringAsync("/Identity/Account/Login");
            // The button text and title come from LoginButtonName.
            Assert.Contains("value=\"OpenIdConnect\" title=\"Log in using your Corp SSO account\">Corp SSO</button>", login);
            var challenge = await client.PostAsync("/Identity/Account/ExternalLogin", PortalFixture.Form(("provider", "OpenIdConnect"), ("__RequestVerificationToken", PortalFixture.Token(login))));
            // The challenge asks the identity provider for its discovery document: no machine here serves one.
            Assert.Equal(HttpStatusCode.InternalServerError, challenge.StatusCode);
            // The discovery URL is the Authority followed by ".well-known/openid-configuration";
            // nothing answers on port 1, so the challenge ends in a 500.
            Assert.Contains("https://127.0.0.1:1/.well-known/openid-configuration", await challenge.Content.ReadAsStringAsync());

            // With the configuration present the start also seeded the default data.
            await using var seeded = factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContext();
            // A start with a configuration present seeds 11 regions and 5 email templates.
            Assert.Equal(11, await seeded.Regions.CountAsync());
            Assert.Equal(5, await seeded.EmailTemplates.CountAsync());
        }
        finally
        {
            // This runs whether or not the assertions pass, after the second host has started.
            portal.ReclaimHangfire();
        }
    }

    [Fact]
    public async Task LicenceInvalidPageFollowsTheLicenceCheck()
    {
        // While the licence is valid, the Invalid page redirects to the root.
        Assert.Equal("/", (await portal.Client.GetAsync("/License/Invalid")).RequestMessage.RequestUri.AbsolutePath);

        await using var db = portal.Db();
        var configuration = await db.PortalConfiguration.SingleAsync();
        // The old values are kept so the finally block can write them back.
        var (expiry, failures) = (configuration.ExpiryTime, configuration.LicenseCheckFailedCount);
        // ExecuteUpdateAsync writes straight to the table without loading the entity; an expiry of
        // yesterday plus one failed check makes the licence count as invalid.
        await db.PortalConfiguration.ExecuteUpdateAsync(c => c.SetProperty(x => x.ExpiryTime, DateTime.Now.AddDays(-1)).SetProperty(x => x.LicenseCheckFailedCount, 1));
        try
        {
            Assert.Contains("<h1>Licence invalid</h1>", await portal.Client.GetStringAsync("/License/Invalid"));
            // With the licence invalid, other pages such as the dashboard redirect to the Invalid
            // page.
            Assert.Equal("/License/Invalid", (await portal.Client.GetAsync("/Admin/Index")).RequestMessage.RequestUri.AbsolutePath);
        }
        finally
        {
            await db.PortalConfiguration.ExecuteUpdateAsync(c => c.SetProperty(x => x.ExpiryTime, expiry).SetProperty(x => x.LicenseCheckFailedCount, failures));
        }
    }

    [Fact]
    public async Task UpgradeShowsTheVersionAndRunUpdateNeedsTheWindowsUpdater()
    {
        Assert.Contains("<tr><th>Portal version</th><td>6.0.17</td></tr>", await portal.Client.GetStringAsync("/Upgrade/Update"));
        // An empty releaseType still reaches the update step, which fails because it cannot run
        // WsmUpdate.exe.
        var run = await portal.Client.PostAsync("/Upgrade/RunUpdate", PortalFixture.Form(("releaseType", "")));
        Assert.Equal(HttpStatusCode.InternalServerError, run.StatusCode);
        Assert.Contains("WsmUpdate.exe", await run.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RestartAnswersTheCodesOwnErrorOffWindows()
    {
        // Once the portal is configured, only a super admin restarts it.
        Assert.Equal("/Identity/Account/AccessDenied", (await portal.Anonymous.GetAsync("/Setup/Restart")).Path());
        // For the super admin the restart runs and fails with the app pool recycle error as a 500.
        var response = await portal.Client.GetAsync("/Setup/Restart");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("Failed to recycle app pool", await response.Content.ReadAsStringAsync());
    }

    // Runs the steps as on a portal whose configuration is not written yet, then puts the row back.
    async Task WithoutConfiguration(Func<Task> steps)
    {
        await using var db = portal.Db();
        // SingleAsync throws unless exactly one row exists, and AsNoTracking keeps the snapshot
        // detached so Add can reinsert it with the same key.
        var configuration = await db.PortalConfiguration.AsNoTracking().SingleAsync();
        await db.PortalConfiguration.ExecuteDeleteAsync();
        try
        {
            await steps();
        }
        finally
        {
            // Deleting again removes any row the steps may have created, so the reinsert does not
            // collide with it.
            await db.PortalConfiguration.ExecuteDeleteAsync();
            db.PortalConfiguration.Add(configuration);
            await db.SaveChangesAsync();
        }
    }
}
