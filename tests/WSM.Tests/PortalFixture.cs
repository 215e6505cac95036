/*
 * Builds the shared test environment: a new PostgreSQL database, process environment variables
 * pointing the app at it and at a local AWS endpoint, and one in-process host from
 * WebApplicationFactory<Program>. InitializeAsync has to run in its order: create the database,
 * set the variables, build the host, call the Setup endpoints anonymously, store the configuration
 * rows through IConfigurationService, then sign in the admin, whose cookie-carrying client becomes
 * Client. Tests reach the same host through Services and Db(), post forms with Form and Token, and
 * read delivered mail with MailTo. DisposeAsync drops every database CreateDatabase recorded.
 */
using System.Net;
using Hangfire;
using Hangfire.AspNetCore;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Models;
using Models.Context;
using Npgsql;
using Services;

namespace WSM.Tests;

/// <summary>
/// Boots the program once on a fresh PostgreSQL database with the stand-ins that standins.sh
/// starts, creates the schema through Setup, writes the configuration row as CreateConfiguration
/// writes it (behind the licence check) and signs in the super admin created through Setup.
/// </summary>
public class PortalFixture : IAsyncLifetime
{
    /// <summary>
    /// Given to CreateAdminAccount during InitializeAsync and used again by SignIn to build Client;
    /// report tests also match audit rows' User against AdminEmail.
    /// </summary>
    public const string AdminEmail = "admin@portal.example";
    public const string AdminPassword = "Admin-Passw0rd!";
    /// <summary>
    /// Found once per process by FindRoot, and used to build the path of the JSON file that
    /// WSM_AWS_STANDIN names.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The Maildir the SMTP sink writes to, which MailTo reads; the WSM_MAILDIR variable overrides
    /// the default.
    /// </summary>
    public static readonly string MailDir = Environment.GetEnvironmentVariable("WSM_MAILDIR") ?? "/tmp/wsm-mail";
    /// <summary>
    /// A Guid in N format is lowercase hex, so the name holds only lowercase letters, digits and
    /// underscores and works unquoted in CREATE DATABASE and DROP DATABASE; eight characters keep
    /// runs on one server apart.
    /// </summary>
    public readonly string Database = "wsm_test_" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Carries no database: CreateDatabase and DisposeAsync append the maintenance database
    /// postgres, and InitializeAsync appends the test database.
    /// </summary>
    public const string Server = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    public WebApplicationFactory<Program> Factory { get; private set; }
    public HttpClient Client { get; private set; }
    public HttpClient Anonymous { get; private set; }
    public PortalConfiguration Configuration { get; private set; }

    public async Task InitializeAsync()
    {
        // As Program.cs does, before Npgsql is first used (CreateDatabase) in this process.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        // The database must exist before MigrateDatabase below connects to it.
        await CreateDatabase(Database);
        // These are read when the host is first built by CreateClient, so they must be set before
        // it; the double underscore maps to the section separator, giving
        // ConnectionStrings:DefaultConnection. They stay set for the rest of the process.
        Environment.SetEnvironmentVariable("DatabaseProvider", "PostgreSQL");
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", $"{Server};Database={Database}");
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", "http://127.0.0.1:5000");
        Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "test");
        Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "test");
        Environment.SetEnvironmentVariable("AWS_REGION", "eu-west-1");
        Environment.SetEnvironmentVariable("WSM_AWS_STANDIN", Path.Combine(Root, "stubs", "aws-standin.json"));

        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseEnvironment("Development"));
        Anonymous = Factory.CreateClient();
        // Only the migration is asserted; the next two posts are not checked, but SignIn at the
        // end fails the fixture if the admin account was never created.
        Assert.Equal(HttpStatusCode.OK, (await Anonymous.GetAsync("/Setup/MigrateDatabase")).StatusCode);
        await Anonymous.PostAsync("/Setup/Authentication", null);
        await Anonymous.PostAsync("/Setup/CreateAdminAccount", Form(("FirstName", "Ada"), ("LastName", "Admin"), ("Email", AdminEmail), ("Password", AdminPassword)));
        Configuration = await WriteConfiguration();
        Client = await SignIn(AdminEmail, AdminPassword);
    }

    /// <summary>
    /// Every database made through CreateDatabase, including ones tests create, so DisposeAsync can
    /// drop all of them.
    /// </summary>
    private readonly List<string> databases = new();

    /// <summary>
    /// Recorded before the command runs, so a half-made database is still dropped at disposal; DROP
    /// DATABASE IF EXISTS tolerates a name that was never created.
    /// </summary>
    public async Task CreateDatabase(string name)
    {
        databases.Add(name);
        await using var connection = new NpgsqlConnection(Server + ";Database=postgres");
        await connection.OpenAsync();
        await new NpgsqlCommand($"CREATE DATABASE {name}", connection).ExecuteNonQueryAsync();
    }

    // The row CreateConfiguration writes once the licence server has accepted the key.
    private async Task<PortalConfiguration> WriteConfiguration()
    {
        var configurationService = Services.GetRequiredService<IConfigurationService>();
        // The account id and region here recur in the other tests' permission scopes and reports,
        // the SMTP settings without TLS deliver invitations to the sink MailTo reads, and HMU/HPU
        // 99 with LMU/LPU 1 match the bounds the provisioning report tests probe.
        var configuration = new PortalConfiguration
        {
            Id = Guid.NewGuid(), AccountId = "123456789012", Version = "6.0.0", NetBiosName = "CORP", FQDN = "corp.example.com",
            Region = "eu-west-1", SMTPServer = "127.0.0.1", SMTPPort = 2525, SMTPTLS = false, FromEmail = "portal@portal.example",
            DefaultUserOU = "OU=Users,DC=corp,DC=example,DC=com", ADUser = "svc-portal", ADPwdDecrypted = "Service-Passw0rd",
            LicenseCount = 1, UpdateTime = DateTime.Now, CreatedTime = DateTime.Now, ExpiryTime = DateTime.Now, WorkSpaces = true,
            ASTimeout = 60, APIRetry = 5, APIJitter = 3000, APFrequency = 15, isValid = true, ServiceUpdateFrequency = 15,
            AutoDeleteDays = 28, AutoDeleteSafetyDays = 28, HMU = 99, LMU = 1, HPU = 99, LPU = 1, RetentionDays = 30, WsusPort = 8530,
            UseSystemProxy = true, ProxyAddress = "http://127.0.0.1:3128",
        };
        await configurationService.AddConfiguration(configuration);
        await configurationService.AddAwsAccount(new AWSAccount
        {
            Account = "svc-portal", PasswordDecrypted = "Service-Passw0rd", AccountId = "123456789012", ADIntegrated = true,
            MasterAccount = true, WorkSpaces = true,
        });
        await configurationService.AddCustomSettings(new CustomSettings { PasswordExpiryDays = 7, LogLevel = 3 });
        return configuration;
    }

    /// <summary>
    /// Reading this builds the host if no CreateClient call has done so yet.
    /// </summary>
    public IServiceProvider Services => Factory.Services;

    /// <summary>A second host takes Hangfire's process-wide storage and log provider: gives them back.</summary>
    public void ReclaimHangfire()
    {
        // Both are process-wide statics, so whichever host was built last owns them until this is
        // called.
        JobStorage.Current = Services.GetRequiredService<JobStorage>();
        GlobalConfiguration.Configuration.UseLogProvider(new AspNetCoreLogProvider(Services.GetRequiredService<ILoggerFactory>()));
    }

    /// <summary>
    /// Each call makes a new context, so it sees rows the app saved since any earlier call; the
    /// caller owns it.
    /// </summary>
    public WsmContext Db() => Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContext();

    /// <summary>Signs in through the Identity UI login page and returns the cookie-holding client.</summary>
    public async Task<HttpClient> SignIn(string email, string password)
    {
        // A fresh client with its own cookies; the login GET supplies both the antiforgery token
        // and the antiforgery cookie that must go back with the post.
        var client = Factory.CreateClient();
        var login = await client.GetStringAsync("/Identity/Account/Login");
        var response = await client.PostAsync("/Identity/Account/Login", Form(("Input.Email", email), ("Input.Password", password),
            ("Input.RememberMe", "false"), ("__RequestVerificationToken", Token(login))));
        // Factory clients follow redirects, so a successful login ends away from the login page,
        // while a rejected one re-renders it at the same path.
        Assert.DoesNotContain("/Identity/Account/Login", response.RequestMessage.RequestUri.AbsolutePath);
        return client;
    }

    /// <summary>
    /// Relies on the attribute order name, type, value in the rendered hidden input; with no match
    /// the group value is empty.
    /// </summary>
    public static string Token(string html) => Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>
    /// Pairs go out in the given order, and a key may repeat.
    /// </summary>
    public static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    /// <summary>The messages the SMTP sink has received for the recipient.</summary>
    public static List<string> MailTo(string recipient) => System.IO.Directory.GetFiles(Path.Combine(MailDir, "new"))
        .Select(File.ReadAllText).Where(m => m.Contains(recipient)).ToList();

    /// <summary>
    /// Walks up from the test binaries' directory to the first one holding WSM.sln; if none does,
    /// Parent becomes null and the next check throws.
    /// </summary>
    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "WSM.sln"))) directory = directory.Parent;
        return directory.FullName;
    }

    public async Task DisposeAsync()
    {
        // The host goes first so its connections return to the pool, ClearAllPools then closes
        // pooled connections, and WITH (FORCE) ends any session still open so each drop succeeds.
        Factory?.Dispose();
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(Server + ";Database=postgres");
        await connection.OpenAsync();
        foreach (var name in databases)
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", connection).ExecuteNonQueryAsync();
    }
}

/// <summary>
/// Test classes marked [Collection("portal")] share one PortalFixture instance, so its database and
/// host outlive single tests, and those classes' tests do not run in parallel.
/// </summary>
[CollectionDefinition("portal")]
public class PortalCollection : ICollectionFixture<PortalFixture> { }
