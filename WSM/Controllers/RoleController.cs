/*
 * Lists the identity roles sorted by name and creates new ones through RoleManager, behind the
 * Security navigation permission policy. The create form posts a whole IdentityRole. If
 * RoleManager rejects it, each error goes into model state and the form is shown again. Otherwise
 * the user returns to the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using WSM.ViewModels.Role;

namespace WSM.Controllers;

[Authorize(Policy = "Permissions.Navigation.Security")]
public class RoleController : Controller
{
    private readonly RoleManager<IdentityRole> roleManager;

    public RoleController(RoleManager<IdentityRole> roleManager) => this.roleManager = roleManager;

    public IActionResult Index()
    {
        IndexViewModel viewModel = new()
        {
            Roles = roleManager.Roles.OrderBy(x => x.Name).ToList()
        };

        return View(viewModel);
    }

    public IActionResult Create()
    {
        CreateViewModel viewModel = new();
        return View(viewModel);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateViewModel model)
    {
        IdentityResult result = await roleManager.CreateAsync(model.Role);
        if (!result.Succeeded)
        {
            // Every identity error is kept so the redisplayed form can show all of them.
            foreach (IdentityError error in result.Errors)
            {
                ModelState.AddModelError(string.Empty, error.Description);
            }

            return View(model);
        }

        return RedirectToAction("Index");
    }
}
