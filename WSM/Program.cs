/*
 * The program's start: reads appsettings.json and the environment, registers the services,
 * Identity, the permission policies, Hangfire, session and localization, then serves MVC and the
 * Identity UI pages. DatabaseProvider picks SQL Server (the default) or PostgreSQL for both EF Core
 * and Hangfire's storage. Once a portal configuration exists, the recurring jobs are registered and
 * the default data seeded.
 */
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Authentication;
using Models.Context;
using Services;
using Services.ActiveDirectory;
using Services.AmazonWsm;
using System.Globalization;
using WSM.Configuration;
using WSM.Data;
using WSM.Helpers;
using WSM.Middleware;
using WSM.Startup;

// Builds the web host in three phases: registering services, building a throwaway provider to read
// stored sign-in settings, and building the app and its middleware order. StartConfiguredPortal
// then runs once before the app serves requests. The usePostgreSql flag is read once and decides
// the provider for EF Core, Hangfire storage and the Npgsql timestamp switch, so all three always
// agree.
var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection");
// Only the exact, case-sensitive text "PostgreSQL" selects Npgsql. A missing setting or any other
// value falls through to SQL Server.
var usePostgreSql = builder.Configuration["DatabaseProvider"] == "PostgreSQL";
if (usePostgreSql)
{
    // The code writes local DateTime.Now values into timestamp columns.
    AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
}

var services = builder.Services;
services.AddSingleton(new DatabaseSettings { ConnectionString = connectionString });
services.AddDbContextFactory<WsmContext>(options =>
{
    if (usePostgreSql) options.UseNpgsql(connectionString);
    else options.UseSqlServer(connectionString);
});

services.AddDefaultIdentity<WsmUser>()
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<WsmContext>()
    .AddClaimsPrincipalFactory<AdditionalUserClaimsPrincipalFactory>();

// GetAllPermissions fills the list in place. The list is read when the authorization options are
// configured, and each permission's Value becomes a policy name.
var permissions = new List<RoleClaimResponse>();
permissions.GetAllPermissions();
services.AddAuthorization(options =>
{
    foreach (var permission in permissions)
    {
        // A request passes if the user is in the SuperAdmin role, whatever claims they hold, or
        // has a Permission claim equal to this policy's value. Each foreach iteration captures its
        // own permission, so every policy checks its own value.
        options.AddPolicy(permission.Value, policy => policy.RequireAssertion(context =>
            context.User.IsInRole("SuperAdmin") || context.User.HasClaim("Permission", permission.Value)));
    }
});

services.AddHangfire(configuration =>
{
    configuration.UseSimpleAssemblyNameTypeSerializer().UseRecommendedSerializerSettings();
    if (usePostgreSql) configuration.UsePostgreSqlStorage(options => options.UseNpgsqlConnection(connectionString));
    else configuration.UseSqlServerStorage(connectionString);
});
// Job processing runs inside this web process, so recurring jobs execute on the same host as the
// site.
services.AddHangfireServer();

services.AddMemoryCache();
// The in-memory distributed cache backs the session store. Session data lives only in this process
// and is lost on restart.
services.AddDistributedMemoryCache();
services.AddSession();
services.AddHttpContextAccessor();
services.AddLocalization();
// If SupportedCultures is absent, the list falls back to en-GB. The first entry becomes the
// default request culture here and the process culture set further down.
var cultures = builder.Configuration.GetSection("SupportedCultures").Get<string[]>() ?? ["en-GB"];
services.Configure<RequestLocalizationOptions>(options => options.SetDefaultCulture(cultures[0]).AddSupportedCultures(cultures).AddSupportedUICultures(cultures));
services.AddControllersWithViews();
services.AddRazorPages();

// Services of the Services project, as their constructors ask for them.
services.AddTransient<IConfigurationService, ConfigurationService>();
services.AddTransient<IUserService, UserService>();
services.AddTransient<ILoggingService, LoggingService>();
services.AddTransient<IWorkspacesService, WorkspacesService>();
services.AddTransient<IServiceBundle, ServiceBundle>();
services.AddTransient<IAuditService, AuditService>();
services.AddTransient<IAppsService, AppsService>();
services.AddTransient<IAuthConfigService, AuthConfigService>();
services.AddTransient<ICommunicationService, CommunicationService>();
services.AddTransient<ICostOptimiserService, CostOptimiserService>();
services.AddTransient<Services.IActiveDirectoryService, ActiveDirectoryService>();
services.AddTransient<IActiveDirectoryResolverFactory, ActiveDirectoryResolverFactory>();
services.AddTransient<IResourcesService, ResourcesService>();
services.AddTransient<ISchedulerService, SchedulerService>();
services.AddTransient<IStatService, StatService>();
services.AddTransient<ISyncService, SyncService>();
services.AddTransient<ITaskService, TaskService>();
services.AddTransient<IWorkspacesWebService, WorkspacesWebService>();
services.AddTransient<TenantService>();
services.AddTransient<ReportService>();
services.AddTransient<LanguageService>();
services.AddTransient<IEmailSender, WsmEmailService>();
services.AddTransient<IAmazonCoreService, AmazonCoreService>();
services.AddTransient<IAmazonAppStreamService, AmazonAppStreamService>();
services.AddTransient<IAmazonCloudWatchService, AmazonCloudWatchService>();
services.AddTransient<IAmazonCostOptimizerService, AmazonCostOptimizerService>();
services.AddTransient<IAmazonEc2Service, AmazonEc2Service>();
services.AddTransient<IAmazonS3Service, AmazonS3Service>();
services.AddTransient<AmazonActiveDirectoryService>();
services.AddTransient<AmazonWorkspaceService>();
// The interface resolves through the concrete registration, so both names are built the same way.
// Both are transient, so each resolution still gives a new instance.
services.AddTransient<IAmazonWorkspaceService>(provider => provider.GetRequiredService<AmazonWorkspaceService>());

// OpenID Connect sign-in when the stored configuration enables it; its button text names it on the sign-in page.
using (var startServices = services.BuildServiceProvider())
{
    // This provider is built from the services registered so far, before the app exists, and is
    // disposed at the end of the block. The stored settings are read once at startup, so changing
    // them takes effect only after a restart.
    var openIdConnect = await startServices.GetRequiredService<IAuthConfigService>().GetOpenIdConnectConfigAsync();
    if (openIdConnect.IsEnabled)
    {
        // The scheme is registered under the default OpenID Connect scheme name, with ButtonText
        // as its display name.
        services.AddAuthentication().AddOpenIdConnect(OpenIdConnectDefaults.AuthenticationScheme, openIdConnect.ButtonText, options =>
        {
            options.Authority = openIdConnect.Authority;
            options.ClientId = openIdConnect.ClientId;
            options.ClientSecret = openIdConnect.ClientSecret;
        });
    }
}

var app = builder.Build();

// Outside Development, unhandled exceptions re-execute the request at /Home/Error.
if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Home/Error");
}
app.UseStaticFiles();
app.UseRouting();
// Background jobs run in the process culture: it is the portal's default, as on the code's own host.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(cultures[0]);
app.UseRequestLocalization();
// ConfigurationCheckMiddleware sits after localization but before authentication, so it sees the
// request culture but not yet the signed-in user.
app.UseMiddleware<ConfigurationCheckMiddleware>();
app.UseSession();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.MapRazorPages();

// This runs before app.Run, so jobs and default data are in place before the first request.
// Exceptions from scheduling or seeding are not caught and stop startup.
await StartConfiguredPortal(app.Services);

app.Run();

// The recurring jobs and default data need the stored configuration: nothing runs before setup.
static async Task StartConfiguredPortal(IServiceProvider provider)
{
    // The scope lets scoped dependencies of these services be resolved and disposes them when the
    // method ends.
    using var scope = provider.CreateScope();
    var scoped = scope.ServiceProvider;
    try
    {
        // A null configuration, or any exception while reading it, skips job registration and
        // seeding without error.
        if (await scoped.GetRequiredService<IConfigurationService>().GetConfiguration() == null) return;
    }
    catch (Exception)
    {
        return;
    }
    // Resolving JobStorage makes Hangfire set up its storage before recurring jobs are registered
    // through it.
    scoped.GetRequiredService<JobStorage>();
    var contextFactory = scoped.GetRequiredService<IDbContextFactory<WsmContext>>();
    await HangfireScheduling.AddRecurringTasks(contextFactory, scoped.GetRequiredService<ISchedulerService>(), scoped.GetRequiredService<Services.IActiveDirectoryService>());
    // The seeds run one after another, after job registration, each given the same context
    // factory.
    await ContextSeed.SeedTenant(contextFactory);
    await ContextSeed.SeedBundleFilters(contextFactory);
    await ContextSeed.SeedEmailTemplates(contextFactory);
    await ContextSeed.SeedRegions(contextFactory);
}

public partial class Program { }
