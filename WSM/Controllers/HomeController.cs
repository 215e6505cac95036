/*
 * Serves the signed-in user's landing page and small session and language utilities. Index checks
 * self-service and setup state, turns the login into a NETBIOS\account name, looks up that user's
 * stored workspaces and merges live Amazon details into the view model. RebootWorkspace builds the
 * same name through CurrentUsername to confirm ownership before rebooting. GetSessionTimeRemaining
 * and UpdateLastAccessTime share a LastAccessTime session value that drives the session countdown.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Models.Dto;
using Services;
using Services.AmazonWsm;
using System.Diagnostics;
using System.Globalization;
using WSM.ViewModels.Home;
using Directory = Models.Directory;

namespace WSM.Controllers;

/// <summary>
/// Every action here requires an authenticated user except ChangeLanguage, which opts out with
/// AllowAnonymous.
/// </summary>
[Authorize]
public class HomeController : WsmController
{
    private readonly IConfigurationService _configurationService;
    private readonly IWorkspacesService _workspacesService;
    private readonly ILoggingService _loggingService;
    private readonly IAmazonWorkspaceService _amazonWorkspaceService;

    public HomeController(IServiceBundle serviceBundle,
    IAmazonWorkspaceService amazonWorkspaceService) : base(serviceBundle)
    {
        _configurationService = serviceBundle.ConfigurationService;
        _workspacesService = serviceBundle.WorkspacesService;
        _loggingService = serviceBundle.LoggingService;
        _amazonWorkspaceService = amazonWorkspaceService;
    }

    public async Task<IActionResult> Index()
    {
        var config = await _configurationService.GetConfiguration();
        var isAdmin = IsAdmin;
        // These three checks are held unawaited and each is awaited where its result is needed
        // below; only the MRR flag is awaited here.
        var isSelfServiceDisabled = IsSelfServiceDisabled();
        var isSetup = IsSetup();
        var isApps = IsApps();
        bool isMRR = await IsMRR();

        // Order matters: with self-service disabled, non-admins go to a notice page and admins to
        // the admin area, so the setup check is reached only when self-service is enabled.
        if (!isAdmin && await isSelfServiceDisabled)
        {
            return RedirectToAction("SelfServiceDisabled", "Home");
        }

        if (isAdmin && await isSelfServiceDisabled)
        {
            return RedirectToAction("Index", "Admin");
        }

        if (!await isSetup)
        {
            return RedirectToAction("Index", "Setup");
        }

        var samAccountName = string.Empty;
        var netbios = string.Empty;
        if (User.Identity.Name.Contains('@'))
        {
            samAccountName = User.Claims.FirstOrDefault(c => c.Type == "samAccountName")?.Value;
            netbios = config.NetBiosName;
        }
        else
        {
            var username = User.Identity.Name.Split("\\");
            samAccountName = username[1];
            netbios = username[0];
        }

        // Stored workspace records are looked up by this NETBIOS\account form, the same form
        // CurrentUsername returns.
        string username2 = netbios + "\\" + samAccountName;

        var model = new IndexViewModel
        {
            IsValidAdmin = isAdmin,
            MRR = isMRR,
            HasWorkspace = false,
            SamAccountName = samAccountName,
            DisableSelfService = await isSelfServiceDisabled,
            CloudPaging = config?.CloudPaging ?? false,
            AutoReboot = config?.Reboot ?? false,
            FlexAppEnable = await isApps,
            IsAppStream = config?.AppStream ?? false,
            IsWorkSpaces = config?.WorkSpaces ?? false,
            UserMigrate = config?.UserMigrate ?? false,
            UserRebuild = config?.UserRebuild ?? false,
            UserRestore = config?.UserRestore ?? false,
            MyWorkSpaces = new List<Models.Amazon.WorkspaceDetails>()
        };

        List<Models.DirectoryWorkspace> userWorkspaces = _workspacesService.GetWorkspacesByUsername(username2);

        // Each stored record is enriched with live details fetched by region, account name and
        // directory; a null result drops that workspace, so HasWorkspace is true only if at least
        // one lookup returned details.
        foreach (var ws in userWorkspaces)
        {
            var description = await _amazonWorkspaceService.GetWorkspaceDetails(ws.Region, samAccountName, ws.DirectoryId);
            if (description != null)
            {
                description.AcccountId = ws.Account;
                description.AP = ws.AP;
                description.AM = ws.AM;
                description.AutoChangePending = ws.AutoChangePending;
                description.ChangeTypeTo = ws.ChangeTypeTo;
                description.Region = ws.Region;
                description.SecondaryWorkSpace = ws.SecondaryWorkSpace;
                model.HasWorkspace = true;
                model.MyWorkSpaces.Add(description);
            }
        }

        return View(model);
    }

    public IActionResult SelfServiceDisabled()
    {
        return View();
    }

    public IActionResult Privacy()
    {
        return View();
    }

    [AllowAnonymous]
    public IActionResult ChangeLanguage(string culture)
    {
        // The culture cookie read by request localization lasts one year.
        Response.Cookies.Append(
        CookieRequestCultureProvider.DefaultCookieName,
        CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(culture)),
        new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1) });

        var returnUrl = Request.Headers["Referer"].ToString();
        if (Uri.TryCreate(returnUrl, UriKind.Absolute, out var refererUri)
            && string.Equals(refererUri.Authority, Request.Host.Value, StringComparison.OrdinalIgnoreCase))
        {
            returnUrl = refererUri.PathAndQuery + refererUri.Fragment;
        }

        if (Url.IsLocalUrl(returnUrl))
        {
            return LocalRedirect(returnUrl);
        }

        return RedirectToAction("Index", "Home");
    }

    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error()
    {
        // Uses the current diagnostic Activity id when one exists, else the request trace
        // identifier.
        return View(new PortalError { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
    }

    /// <summary>
    /// Builds the same NETBIOS\account string Index uses, blocking on the configuration call
    /// because this method is synchronous.
    /// </summary>
    private string CurrentUsername()
    {
        if (User.Identity.Name.Contains('@'))
        {
            var config = _configurationService.GetConfiguration().GetAwaiter().GetResult();
            return config.NetBiosName + "\\" + User.Claims.FirstOrDefault(c => c.Type == "samAccountName")?.Value;
        }
        return User.Identity.Name;
    }

    public IActionResult RebootWorkspace(string id)
    {
        try
        {
            var ws = _workspacesService.GetWorkspaceByWorkSpId(id);
            // The workspace must be among the current user's own records, compared by
            // DirectoryWorkspaceId; otherwise the request is refused.
            if (ws != null && !_workspacesService.GetWorkspacesByUsername(CurrentUsername()).Any(w => w.DirectoryWorkspaceId == ws.DirectoryWorkspaceId))
            {
                return Forbid();
            }
            _amazonWorkspaceService.RebootWorkspace(ws.DirectoryWorkspaceId).GetAwaiter().GetResult();
            return RedirectToAction("Index");
        }
        catch (Exception ex)
        {
            // Any exception from lookup or reboot is logged with controller and action names and
            // the user is sent to Error.
            _loggingService.CreateLog(ex.Message, nameof (HomeController), nameof (RebootWorkspace), Models.LoggingSeverity.Error, ex);
            return RedirectToAction("Error");
        }
    }

    public async Task<JsonResult> GetSessionTimeRemaining()
    {
        var config = await _configurationService.GetConfiguration();
        // Timeout in minutes, 30 when the setting is empty; with no stored access time, now is
        // stored so the countdown starts here.
        var sessionTimeout = config.SessionTimeout ?? 30;

        if (HttpContext.Session.GetString("LastAccessTime") == null)
        {
            HttpContext.Session.SetString("LastAccessTime", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        }

        // The 'o' format with RoundtripKind restores the stored time unchanged. Minutes are
        // truncated: a 30-minute timeout with 12.5 minutes elapsed gives 12, so 30 - 12 - 1 = 17;
        // the value goes negative once time has run out.
        DateTime lastAccessTime = DateTime.Parse(HttpContext.Session.GetString("LastAccessTime"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        int minutesPassed = (int)(DateTime.Now - lastAccessTime).TotalMinutes;
        var timeRemaining = sessionTimeout - minutesPassed - 1;
        return Json(new { timeRemaining });
    }

    [HttpPost]
    public ActionResult UpdateLastAccessTime()
    {
        // Resets the timestamp GetSessionTimeRemaining counts from, restarting its countdown.
        HttpContext.Session.SetString("LastAccessTime", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        return Json(new { success = true });
    }
}
