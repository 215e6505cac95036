/*
 * Shows the invalid-license page only while the base license check fails; once it passes, the user
 * is sent to the home page.
 */
using Microsoft.AspNetCore.Mvc;
using Services;

namespace WSM.Controllers;

public class LicenseController : WsmController
{
    public LicenseController(IServiceBundle bundle) : base(bundle)
    {
    }

    public async Task<IActionResult> Invalid()
    {
        var isValid = await CheckLicense();

        if (isValid)
        {
            return RedirectToAction("Index", "Home");
        }

        return View();
    }
}
