/*
 * Entity Framework Core context for the application's database. Inheriting IdentityDbContext with
 * WsmUser adds the ASP.NET Core Identity tables for users, roles and claims next to the domain
 * tables. Each DbSet exposes one entity type for queries and saves. With no OnModelCreating
 * override here, keys and table names follow EF Core conventions and any attributes on the entity
 * classes.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Models.Context;

public class WsmContext : IdentityDbContext<WsmUser>
{
    /// <summary>
    /// The provider and connection string arrive in the options, so they are chosen by whoever
    /// builds them, not here.
    /// </summary>
    public WsmContext(DbContextOptions<WsmContext> options) : base(options) { }

    /// <summary>
    /// By convention each property name becomes the table name, so Activities holds
    /// WorkspaceActivity rows and Tags holds PortalTag rows; renaming a property renames its table
    /// in the next migration.
    /// </summary>
    public DbSet<AWSAccount> AWSAccounts { get; set; }
    public DbSet<WorkspaceActivity> Activities { get; set; }
    public DbSet<AppGroupUser> AppGroupUsers { get; set; }
    public DbSet<AppStreamApp> AppStreamApps { get; set; }
    public DbSet<AutoProvision> AutoProvision { get; set; }
    public DbSet<AutoProvisionTag> AutoProvisionTags { get; set; }
    public DbSet<AvailableApp> AvailableApps { get; set; }
    public DbSet<BundleFilter> BundleFilters { get; set; }
    public DbSet<Bundle> Bundles { get; set; }
    public DbSet<ComputeAlert> ComputeAlerts { get; set; }
    public DbSet<CostSummary> CostSummaries { get; set; }
    public DbSet<CustomPassword> CustomPasswords { get; set; }
    public DbSet<CustomSettings> CustomSettings { get; set; }
    public DbSet<Directory> Directories { get; set; }
    public DbSet<DirectoryAccount> DirectoryAccounts { get; set; }
    /// <summary>
    /// DirectoryWorkspace has no Id property, so EF Core takes DirectoryWorkspaceId as its key.
    /// </summary>
    public DbSet<DirectoryWorkspace> DirectoryWorkspaces { get; set; }
    public DbSet<DorlafenHours> DorlafenHours { get; set; }
    public DbSet<EmailTemplate> EmailTemplates { get; set; }
    public DbSet<FleetUsage> FleetUsage { get; set; }
    public DbSet<Fleet> Fleets { get; set; }
    public DbSet<Hours> Hours { get; set; }
    public DbSet<Image> Images { get; set; }
    public DbSet<IpLocationCache> LocationCaches { get; set; }
    public DbSet<PortalConfiguration> PortalConfiguration { get; set; }
    public DbSet<PortalTask> PortalTasks { get; set; }
    public DbSet<RateExceededLog> RateExceededLogs { get; set; }
    public DbSet<RebootLog> RebootLogs { get; set; }
    public DbSet<RebootRequestAudit> RebootRequestAudits { get; set; }
    public DbSet<Region> Regions { get; set; }
    public DbSet<ServiceQuota> ServiceQuotas { get; set; }
    public DbSet<Session> Sessions { get; set; }
    public DbSet<Stat> Stats { get; set; }
    public DbSet<TagName> TagNames { get; set; }
    public DbSet<TagValue> TagValues { get; set; }
    public DbSet<PortalTag> Tags { get; set; }
    public DbSet<TaskTag> TaskTags { get; set; }
    public DbSet<Tenant> Tenants { get; set; }
    public DbSet<UserTileConfiguration> UserTileConfigurations { get; set; }
    public DbSet<WorkspaceCharge> WorkspaceCharges { get; set; }
    public DbSet<WorkspaceProvisionLog> WorkspaceProvisionLogs { get; set; }
    public DbSet<WorkspacesWebConfiguration> WorkspacesWebConfigurations { get; set; }
    public DbSet<WorkspacesWebInstancePrice> WorkspacesWebInstancePrices { get; set; }
    public DbSet<WorkspacesWebLog> WorkspacesWebLogs { get; set; }
    public DbSet<WorkspacesWebPortal> WorkspacesWebPortals { get; set; }
    public DbSet<WorkspacesWebUser> WorkspacesWebUser { get; set; }
    public DbSet<WsmLog> WsmLogs { get; set; }

    /// <summary>
    /// Covers every decimal property of every entity, such as Hours.HourlyCost: 18 digits in all
    /// with 4 after the point leaves at most 14 before it, so 12.34567 cannot be stored exactly.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder builder) => builder.Properties<decimal>().HavePrecision(18, 4);
}
