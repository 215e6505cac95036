/*
 * Fills a database with starting records, and each method can run repeatedly because it checks for
 * existing data and adds only what is missing. The role and the admin account go through the
 * ASP.NET Core Identity managers. Tenants, the bundle filter, e-mail templates and regions go
 * through a short-lived WsmContext, which each method creates from the factory and disposes when
 * it ends. SeedRolesAsync has to run before SeedSuperAdminAsync, because the new account is added
 * to the SuperAdmin role, and that role must already exist.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using System.Linq;
using System.Security.Cryptography;

namespace WSM.Data
{
    public static class ContextSeed
    {
        public static async Task SeedRolesAsync(UserManager<WsmUser> userManager, RoleManager<IdentityRole> roleManager)
        {
            // Creates the SuperAdmin role only when no role of that name exists, so repeat runs
            // add nothing.
            var superAdminRoleExists = await roleManager.RoleExistsAsync("SuperAdmin");
            if (!superAdminRoleExists)
                await roleManager.CreateAsync(new IdentityRole("SuperAdmin"));
        }

        //Seed Default SuperAdmin
        public static async Task SeedSuperAdminAsync(UserManager<WsmUser> userManager, RoleManager<IdentityRole> roleManager)
        {
            //Seed Default User
            var defaultUser = new WsmUser
            {
                UserName = "superadmin@portal.example",
                Email = "superadmin@portal.example",
                FirstName = "Super",
                LastName = "Admin",
                EmailConfirmed = true,
                PhoneNumberConfirmed = true
            };

            if (userManager.Users.All(u => u.Id != defaultUser.Id))
            {
                // The lookup by e-mail is what stops later runs from creating a second account.
                // When an account with this address already exists, neither creation nor role
                // assignment happens, so that account's roles are left as they are.
                var user = await userManager.FindByEmailAsync(defaultUser.Email);
                if (user == null)
                {

                    var initialPassword = GenerateInitialPassword();
                    var result = await userManager.CreateAsync(defaultUser, initialPassword);
                    if (result.Succeeded)
                        Console.WriteLine($"Initial password for {defaultUser.Email}: {initialPassword}");
                    await userManager.AddToRoleAsync(defaultUser, "SuperAdmin");
                }

            }
        }

        // Random part plus one character from each class the default password rules ask for.
        private static string GenerateInitialPassword()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)) + "aA1!";
        }

        //Seed Default Data
        public static async Task SeedTenant(IDbContextFactory<WsmContext> contextFactory)
        {
            using var db = contextFactory.CreateDbContext();

            // Any existing tenant, whatever its name, skips this step; only a completely empty
            // table gets DefaultTenant.
            if (!db.Tenants.Any())
            {
                Tenant tenant = new Tenant()
                {
                    Name = "DefaultTenant"
                };
                db.Tenants.Add(tenant);
                await db.SaveChangesAsync();
            }
        }

        //Seed Bundle Filter
        public static async Task SeedBundleFilters(IDbContextFactory<WsmContext> contextFactory)
        {
            using var db = contextFactory.CreateDbContext();
            // Check if existing record exists

            BundleFilter? bf = await db.BundleFilters.FirstOrDefaultAsync();

            // If not then we create our first record
            if (bf == null)
            {
                // Any single existing row counts as seeded, and the new filter is saved with
                // whatever defaults BundleFilter gives its properties.
                bf = new BundleFilter();
                db.BundleFilters.Add(bf);
                await db.SaveChangesAsync();
            }
        }

        //Seed Email Templates
        public static async Task SeedEmailTemplates(IDbContextFactory<WsmContext> contextFactory)
        {
            using var db = contextFactory.CreateDbContext();

            //Seed Email Templates
            EmailTemplate? workSpaceCreated = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "WorkSpaceCreated");
            EmailTemplate? deleteScheduled = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "DeleteScheduled");
            EmailTemplate? passwordExpiry = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "PasswordExpiry");
            EmailTemplate? rebootScheduled = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "RebootScheduled");
            EmailTemplate? rebuildScheduled = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "RebuildScheduled");

            // Now the rest is the same as tenant

            if (workSpaceCreated == null)
            {
                // The double-brace placeholders such as {{username}} and {{registrationCode}} are
                // stored as literal text and are not filled in here.
                workSpaceCreated = new EmailTemplate()
                {
                    TemplateName = "WorkSpaceCreated",
                    Subject = "Amazon WorkSpace - New WorkSpace Created",
                    Email = "\r\n\t\t\t\t\t        <h2>A WorkSpace has been created for {{username}}</h2>\r\n                            <p>This is an automated message sent from the WorkSpace Management Portal</p>\r\n                            <p>If are using a device that does not have the WorkSpaces client already installed, it can be download from <a href=\"https://clients.amazonworkspaces.com/\" target=\"_blank\">https://clients.amazonworkspaces.com/</a></p>\r\n                            The registration code for this directory is {{registrationCode}}</p>"
                };
                // Add only stages the entity; nothing is written until the single save after all
                // five checks.
                db.EmailTemplates.Add(workSpaceCreated);
            }
            
            if (deleteScheduled == null)
            {
                // {{terminationDate}} appears twice in this body, so every occurrence has to be
                // replaced for the message to read correctly.
                deleteScheduled = new EmailTemplate()
                {
                    TemplateName = "DeleteScheduled",
                    Subject = "Amazon WorkSpace - Termination Scheduled",
                    Email = "\r\n\t\t\t\t\t        <h2>Your WorkSpace is scheduled for termination</h2>\r\n\t\t\t\t\t        <p>Hello, this is an automated message sent from the WorkSpace Management Portal</p>\r\n\t\t\t\t\t        <p>The WorkSpace ({{workspaceId}}) assigned to your account has been scheduled for termination.</p>\r\n\t\t\t\t\t        <p>If you still require access to the WorkSpace please logon to your WorkSpace before {{terminationDate}} or contact the IT department</p>\r\n\t\t\t\t\t        <p>If you take no action the WorkSpace will be terminated on {{terminationDate}}</p>"
                };
                db.EmailTemplates.Add(deleteScheduled);
            }
            
            if (passwordExpiry == null)
            {
                // {{passwordExpiryDate}} also appears twice in this body.
                passwordExpiry = new EmailTemplate()
                {
                    TemplateName = "PasswordExpiry",
                    Subject = "Amazon WorkSpace - Password Expires Soon",
                    Email = "\r\n\t\t\t\t\t        <h2>Your AWS WorkSpace password will expire soon</h2>\r\n                            <p>This is an important automated message regarding your Amazon WorkSpace, <strong>please do not ignore</strong>.</p>\r\n                            <p>Your password used to login to your AWS WorkSpace and the associated Windows Domain is due to expire on {{passwordExpiryDate}}</p>\r\n                            <p>You can reset your password by pressing the Ctrl + Alt + Delete Keys all at the same time then selecting Change Password</p>\r\n                            <p>If you are on your WorkSpace from a Windows Computer press Ctrl + Alt + Insert instead</p>\r\n                            <p>If you do not change your Amazon WorkSpaces password before it expires on {{passwordExpiryDate}} you will need to contact support to have your WorkSpace unlocked.</p>"
                };
                db.EmailTemplates.Add(passwordExpiry);
            }
            
            if (rebootScheduled == null)
            {
                // Uses {{workspaceId}} and {{rebootTime}}, and the rebuild template below mirrors
                // it with {{rebuildTime}}.
                rebootScheduled = new EmailTemplate()
                {
                    TemplateName = "RebootScheduled",
                    Subject = "Amazon WorkSpace - Reboot Scheduled",
                    Email = "\r\n\t\t\t\t\t        <h2>Your WorkSpace is scheduled for reboot</h2>\r\n                            <p>This is an automated message sent from the WorkSpace Management Portal</p>\r\n                            <p>The WorkSpace {{workspaceId}} assigned to your account has been scheduled for reboot at {{rebootTime}}</p>\r\n                            <p>If you require access to the WorkSpace at this time please contact the IT department</p>"
                };
                db.EmailTemplates.Add(rebootScheduled);
            }
            
            if (rebuildScheduled == null)
            {
                rebuildScheduled = new EmailTemplate()
                {
                    TemplateName = "RebuildScheduled",
                    Subject = "Amazon WorkSpace - Rebuild Scheduled",
                    Email = "\r\n\t\t\t\t\t        <h2>Your WorkSpace is scheduled for rebuild</h2>\r\n                            <p>This is an automated message sent from the WorkSpace Management Portal</p>\r\n                            <p>The WorkSpace {{workspaceId}} assigned to your account has been scheduled for rebuild at {{rebuildTime}}</p>\r\n                            <p>If you require access to the WorkSpace at this time please contact the IT department</p>"
                };
                db.EmailTemplates.Add(rebuildScheduled);
            }

            // One save covers every template staged above. When all five already exist, nothing is
            // tracked and the save writes nothing.
            await db.SaveChangesAsync();
        }

        //Seed Regions
        public static async Task SeedRegions(IDbContextFactory<WsmContext> contextFactory)
        {
            using var db = contextFactory.CreateDbContext();
            // Regions are seeded only into an empty table, so adding an entry to this list has no
            // effect on a database that already holds any region.
            if (!db.Regions.Any())
            {
                // SystemName is the AWS region identifier, while RegionName is the display label.
                db.Regions.Add(new Region() { RegionName = "London", SystemName = "eu-west-2", AppStreamAvailable = false });
                db.Regions.Add(new Region() { RegionName = "Ireland", SystemName = "eu-west-1", AppStreamAvailable = true });
                db.Regions.Add(new Region() { RegionName = "Oregon", SystemName = "us-west-2", AppStreamAvailable = true });
                db.Regions.Add(new Region() { RegionName = "North Virgina", SystemName = "us-east-1", AppStreamAvailable = true });
                db.Regions.Add(new Region() { RegionName = "Frankfurt", SystemName = "eu-central-1", AppStreamAvailable = true });
                db.Regions.Add(new Region() { RegionName = "Montreal", SystemName = "ca-central-1", AppStreamAvailable = false });
                db.Regions.Add(new Region() { RegionName = "Sao Paulo", SystemName = "sa-east-1", AppStreamAvailable = false });
                db.Regions.Add(new Region() { RegionName = "Singapore", SystemName = "ap-southeast-1", AppStreamAvailable = true });
                db.Regions.Add(new Region() { RegionName = "Sydney", SystemName = "ap-southeast-2", AppStreamAvailable = true });
                db.Regions.Add(new Region() { RegionName = "Tokyo", SystemName = "ap-northeast-1", AppStreamAvailable = true });
                db.Regions.Add(new Region() { RegionName = "Seoul", SystemName = "ap-northeast-2", AppStreamAvailable = true });
                // The eleven regions are written together in one save.
                await db.SaveChangesAsync();
            }
        }
    }
}
