/*
 * Builds the full list of permission strings by reflecting over the nested classes of Permissions.
 * It also adds or removes role claims of four kinds: Permission, Account, Region and Directory.
 * Every add and remove helper works the same way. It loads all of the role's claims through
 * RoleManager and looks for one with the same type and value. Only then does it write, so adding
 * twice leaves one claim and removing an absent claim makes no store call.
 */
using Microsoft.AspNetCore.Identity;
using Models.Authentication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;

namespace WSM.Helpers
{
    public static class ClaimsHelper
    {
        /// <summary>
        /// Appends to the caller's list rather than returning a new one. It adds one entry per
        /// public static field of each nested class of Permissions, with Type "Permission" and
        /// Group set to the nested class name. For example, a field in a nested class named Users
        /// gives an entry grouped "Users" whose Value is that field's value as text. Entries
        /// already in the list are kept and not de-duplicated.
        /// </summary>
        public static void GetAllPermissions(this List<RoleClaimResponse> allPermissions)
        {
            var nestedTypes = typeof(Permissions).GetNestedTypes();

            foreach (var nestedType in nestedTypes)
            {
                // FlattenHierarchy also brings in public static fields that a nested class
                // inherits from a base class, and const fields are included because they are
                // static.
                var fields = nestedType.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);

                foreach (var info in fields)
                {
                    var propertyValue = info.GetValue(null);
                    // Fields holding null are skipped, so ToString never runs on a null value.
                    if (propertyValue is not null)
                    {
                        allPermissions.Add(new RoleClaimResponse { Value = propertyValue.ToString(), Type = "Permission", Group = nestedType.Name });
                    }                        
                }
            }
        }

        /// <summary>
        /// Reads only the public static fields declared on the given type itself, not those of its
        /// nested classes or inherited ones. Each entry is tagged with roleId and the Type
        /// "Permissions", and no Group is set.
        /// </summary>
        public static void GetPermissionsOLD(this List<RoleClaimResponse> allPermissions, Type policy, string roleId)
        {
            var fields = policy.GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (var info in fields)
            {
                allPermissions.Add(new RoleClaimResponse { RoleId = roleId, Value = info.GetValue(null).ToString(), Type = "Permissions" });
            }
        }

        public static async Task AddPermissionClaim(this RoleManager<IdentityRole> roleManager, IdentityRole role, string permission)
        {
            var allClaims = await roleManager.GetClaimsAsync(role);
            // Type and value are compared ordinally and case-sensitively, so a permission that
            // differs only in letter case is added as a separate claim.
            if (!allClaims.Any(a => a.Type == "Permission" && a.Value == permission))
            {
                await roleManager.AddClaimAsync(role, new Claim("Permission", permission));
            }
        }

        public static async Task AddAccountClaim(this RoleManager<IdentityRole> roleManager, IdentityRole role, string permission)
        {
            var allClaims = await roleManager.GetClaimsAsync(role);
            if (!allClaims.Any(a => a.Type == "Account" && a.Value == permission))
            {
                await roleManager.AddClaimAsync(role, new Claim("Account", permission));
            }
        }

        public static async Task AddRegionClaim(this RoleManager<IdentityRole> roleManager, IdentityRole role, string permission)
        {
            var allClaims = await roleManager.GetClaimsAsync(role);
            if (!allClaims.Any(a => a.Type == "Region" && a.Value == permission))
            {
                await roleManager.AddClaimAsync(role, new Claim("Region", permission));
            }
        }
        
        public static async Task RemoveAccountClaim(this RoleManager<IdentityRole> roleManager, IdentityRole role, string permission)
        {
            var allClaims = await roleManager.GetClaimsAsync(role);
            if (allClaims.Any(a => a.Type == "Account" && a.Value == permission))
            {
                // A new Claim instance is enough here because the Identity role store matches
                // stored claims by their type and value.
                await roleManager.RemoveClaimAsync(role, new Claim("Account", permission));
            }
        }

        public static async Task RemoveRegionClaim(this RoleManager<IdentityRole> roleManager, IdentityRole role, string permission)
        {
            var allClaims = await roleManager.GetClaimsAsync(role);
            if (allClaims.Any(a => a.Type == "Region" && a.Value == permission))
            {
                await roleManager.RemoveClaimAsync(role, new Claim("Region", permission));
            }
        }

        public static async Task AddDirectoryClaim(this RoleManager<IdentityRole> roleManager, IdentityRole role, string permission)
        {
            var allClaims = await roleManager.GetClaimsAsync(role);
            if (!allClaims.Any(a => a.Type == "Directory" && a.Value == permission))
            {
                await roleManager.AddClaimAsync(role, new Claim("Directory", permission));
            }
        }

        public static async Task RemoveDirectoryClaim(this RoleManager<IdentityRole> roleManager, IdentityRole role, string permission)
        {
            var allClaims = await roleManager.GetClaimsAsync(role);
            if (allClaims.Any(a => a.Type == "Directory" && a.Value == permission))
            {
                await roleManager.RemoveClaimAsync(role, new Claim("Directory", permission));
            }
        }
    }
}
