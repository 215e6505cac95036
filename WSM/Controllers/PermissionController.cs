/*
 * Lets security administrators view and edit the permission claims of an Identity role. Index
 * takes the full permission catalogue, marks those whose value the role already holds as claims,
 * groups them by Group under an extra "All Permissions" entry and renders them with accounts,
 * regions and directories. Update replaces the role's claims of type Permission with the entries
 * ticked in the form. The add and remove actions change single account, region or directory claims
 * through ClaimsHelper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Models.Authentication;
using Services;
using Services.AmazonWsm;
using System.Security.Claims;
using WSM.Helpers;

namespace WSM.Controllers;
/// <summary>
/// Only users satisfying the Permissions.Navigation.Security policy reach these actions.
/// </summary>
[Authorize(Policy = "Permissions.Navigation.Security")]
public class PermissionController : Controller
{
    private readonly RoleManager<IdentityRole> _roleManager;

    public PermissionController(RoleManager<IdentityRole> roleManager, IResourcesService resourcesService, IAmazonCoreService amazonCoreService)
    {
        _roleManager = roleManager;
        _resourcesService = resourcesService;
        _amazonCoreService = amazonCoreService;

    }
    /// <summary>
    /// Group name to permissions, filled by Index; it starts empty on each controller instance.
    /// </summary>
    Dictionary<string, List<RoleClaimResponse>> GroupedRoleClaims { get; } = new Dictionary<string, List<RoleClaimResponse>>();
    RoleClaimResponse _roleClaims = new RoleClaimResponse();
    PermissionResponse _model;
    RoleClaimResponse _selectedItem = new RoleClaimResponse();
    private IResourcesService _resourcesService;
    private IAmazonCoreService _amazonCoreService;

    public async Task<ActionResult> Index(string roleId)
    {
        PermissionResponse model = new PermissionResponse();
        // Loads every known permission marked for this role; the view finally receives this
        // result, not the empty model created above.
        var allPermissions = await GetPermissions(roleId);
        var role = await _roleManager.FindByIdAsync(roleId);
        model.RoleId = roleId;
        allPermissions.GroupedRoleClaims = GroupedRoleClaims;

        _model = allPermissions;
        // "All Permissions" holds the very same list object as RoleClaims, and each permission is
        // then also filed under its own Group, creating that group's list on first sight.
        GroupedRoleClaims.Add("All Permissions", _model.RoleClaims);
        foreach (var claims in _model.RoleClaims)
        {
            if (GroupedRoleClaims.ContainsKey(claims.Group))
            {
                GroupedRoleClaims[claims.Group].Add(claims);
            }
            else
            {
                GroupedRoleClaims.Add(claims.Group, new List<RoleClaimResponse> { claims });
            }
        }

        if (_model != null)
        {
            ViewData["Description"] = $"Manage {_model.RoleId} {_model.RoleName}'s Permissions";
        }
        else
        {
            ViewData["Description"] = "No Permissions Found";
        }
        model = allPermissions;
        return View(model);
    }

    /// <summary>
    /// Starts from the full catalogue from ClaimsHelper and, when the role exists, loads accounts,
    /// regions and directories and sets Selected on each permission whose Value matches one of the
    /// role's claim values. An unknown role id returns the catalogue with nothing selected and no
    /// role fields set.
    /// </summary>
    private async Task<PermissionResponse> GetPermissions(string roleId)
    {
        PermissionResponse model = new PermissionResponse();
        var allPermissions = GetAllPermissions();

        var role = await _roleManager.FindByIdAsync(roleId);
        if (role != null)
        {
            model.RoleId = role.Id;
            model.RoleName = role.Name;
            model.Accounts = await _amazonCoreService.GetAccounts();
            model.Regions = await _resourcesService.GetRegions();
            model.Directories = await _resourcesService.GetDirectories();
            var claims = await _roleManager.GetClaimsAsync(role);
            model.AllRoleClaims = claims;
            if (claims != null)
            {
                var allClaimValues = allPermissions.Select(a => a.Value).ToList();
                var roleClaimValues = claims.Select(a => a.Value).ToList();
                // Matching is by claim value alone, whatever the claim type.
                var assignedClaimValues = allClaimValues.Intersect(roleClaimValues).ToList();
                foreach (var permission in allPermissions)
                {
                    if (assignedClaimValues.Any(a => a == permission.Value))
                    {
                        permission.Selected = true;
                        var cliam = claims.SingleOrDefault(a => a.Value == permission.Value);
                    }
                    permission.RoleId = roleId;
                }
            }
            else
            {
                return null;
            }
        }
        model.RoleClaims = allPermissions;
        return model;
    }

    private List<RoleClaimResponse> GetAllPermissions()
    {
        var allPermissions = new List<RoleClaimResponse>();
        ClaimsHelper.GetAllPermissions(allPermissions);
        return allPermissions;
    }

    /// <summary>
    /// These add and remove actions change one account, region or directory claim through
    /// ClaimsHelper and return no body, so the caller gets an empty success response.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task AddAccount(string roleId, string account)
    {
        var role = await _roleManager.FindByIdAsync(roleId);
        await ClaimsHelper.AddAccountClaim(_roleManager, role, account);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task AddRegion(string roleId, string region)
    {
        var role = await _roleManager.FindByIdAsync(roleId);
        await ClaimsHelper.AddRegionClaim(_roleManager, role, region);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task AddDirectory(string roleId, string directoryId)
    {
        var role = await _roleManager.FindByIdAsync(roleId);
        await ClaimsHelper.AddDirectoryClaim(_roleManager, role, directoryId);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task RemoveAccount(string roleId, string account)
    {
        var role = await _roleManager.FindByIdAsync(roleId);
        await ClaimsHelper.RemoveAccountClaim(_roleManager, role, account);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task RemoveRegion(string roleId, string region)
    {
        var role = await _roleManager.FindByIdAsync(roleId);
        await ClaimsHelper.RemoveRegionClaim(_roleManager, role, region);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task RemoveDirectory(string roleId, string directoryId)
    {
        var role = await _roleManager.FindByIdAsync(roleId);
        await ClaimsHelper.RemoveDirectoryClaim(_roleManager, role, directoryId);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Update(PermissionResponse model)
    {
        // Replaces the role's permission set: every claim of type Permission is removed, then one
        // is added per selected entry, so stored A,B with B,C posted leaves B,C; claims of other
        // types remain.
        if (model.RoleClaims != null)
        {
            var role = await _roleManager.FindByIdAsync(model.RoleId);
            var claims = await _roleManager.GetClaimsAsync(role);
            foreach (var claim in claims.Where(c => c.Type == "Permission"))
            {
                await _roleManager.RemoveClaimAsync(role, claim);
            }
            var selectedClaims = model.RoleClaims.Where(a => a.Selected).ToList();
            foreach (var claim in selectedClaims)
            {
                await ClaimsHelper.AddPermissionClaim(_roleManager, role, claim.Value);
            }

            // The status message travels in TempData across the redirect.
            TempData["Status"] = "Permissions updated for " + role.Name;
            return RedirectToAction("Index", "Role");
        }
        else
        {
            // With no permission list posted nothing changes and the user returns to the same
            // role's page.
            TempData["Status"] = "Could not save the permissions for " + model.RoleName;
            return RedirectToAction("Index", new { roleId = model.RoleId });
        }
    }
}
