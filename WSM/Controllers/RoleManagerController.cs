using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace WSM.Controllers;

/// <summary>
///     RoleManager Controller for managing application roles.
///     Access is restricted to users with the SuperAdmin role.
/// </summary>
[Authorize(Roles = "SuperAdmin")]
public class RoleManagerController : Controller
{
    private readonly RoleManager<IdentityRole> _roleManager;

    public RoleManagerController(RoleManager<IdentityRole> roleManager)
    {
        _roleManager = roleManager;
    }

    /// <summary>
    ///     Displays the list of roles.
    /// </summary>
    /// <returns>Role manager view with list of roles</returns>
    // GET
    public async Task<IActionResult> Index()
    {
        var roles = await _roleManager.Roles.ToListAsync();
        return View(roles);
    }

    /// <summary>
    ///     Adds a new role to the system.
    /// </summary>
    /// <param name="roleName">The name of the role to add</param>
    /// <returns>Redirect to Index action</returns>
    [HttpPost]
    public async Task<IActionResult> AddRole(string roleName)
    {
        if (roleName != null)
        {
            var result = await _roleManager.CreateAsync(new IdentityRole(roleName.Trim()));
            if (!result.Succeeded)
            {
                foreach (var error in result.Errors) ModelState.AddModelError(string.Empty, error.Description);
                return View("Index", await _roleManager.Roles.ToListAsync());
            }
        }

        return RedirectToAction("Index");
    }
}
