/*
 * MVC controller for reporting on portals, users, sessions, costs and logs, plus a form for
 * editing user details. Every action hands data access to the injected workspaces-web service and
 * fills a view model that goes to its view. The dashboard and the log report share
 * DashboardViewModel and default their dates the same way, so a request with no dates covers the
 * last seven days. User editing is a GET/POST pair: the GET copies the stored user into the form
 * model, and the POST reloads the user and overwrites selected fields before redirecting to the
 * user list.
 */
using Microsoft.AspNetCore.Mvc;
using Models.Filtering;
using Models;
using Services;
using WSM.ViewModels.WorkspaceWeb;
using Models.Dto;

namespace WSM.Controllers
{
    public class WorkspacesWebController : Controller
    {
        private readonly IWorkspacesWebService _workspacesWebService;
        public WorkspacesWebController(IWorkspacesWebService workspacesWebService)
        {
            _workspacesWebService = workspacesWebService;
        }


        public async Task<IActionResult> Index(DashboardViewModel model)
        {
            // Missing dates give a window ending today: DateTo becomes today at midnight and
            // DateFrom seven days before it.
            model.DateTo = model.DateTo ?? DateTime.Now.Date;
            model.DateFrom = model.DateFrom ?? model.DateTo.Value.Date.AddDays(-7);
            model.Page = model.Page ?? 1;
            // Page size is fixed here and overrides any value bound from the request.
            model.PageSize = 25;

            // Only the date range goes into this request, so the dashboard ignores the user,
            // portal, event and active filters that LogReport applies.
            WorkspacesWebLogRequest request = new WorkspacesWebLogRequest() { DateFrom = model.DateFrom, DateTo = model.DateTo };

            model.Logs = await _workspacesWebService.GetLatestLogs();
            // Called synchronously, unlike the other service calls in this action.
            model.URLVisisted = _workspacesWebService.FetchWorkspaceWebLogSites(request);
            model.Portals = await _workspacesWebService.GetPortals();
            model.UserCount = await _workspacesWebService.UserCount();
            model.PortalCount = await _workspacesWebService.PortalCount();
            model.Sessions = await _workspacesWebService.FetchSessionsPerPortal(request);
            model.ActiveSessionCount = await _workspacesWebService.ActiveSessionCount();
            // Value cannot throw here because both dates were given defaults above.
            model.WorkspacesWebCostings = await _workspacesWebService.FetchWorkspaceWebSessionData(model.DateFrom.Value, model.DateTo.Value, 200);


            return View(model);
        }

        public async Task<IActionResult> Portals()
        {
            var vm = new PortalsViewModel();
            vm.Portals = await _workspacesWebService.GetPortals();
            return View(vm);
        }

        public async Task<IActionResult> Users()
        {
            var vm = new UsersViewModel();
            vm.Users = await _workspacesWebService.GetUsers();
            return View(vm);
        }

        public async Task<IActionResult> LogReport(DashboardViewModel model)
        {
            model.DateTo = model.DateTo ?? DateTime.Now.Date;
            model.DateFrom = model.DateFrom ?? model.DateTo.Value.Date.AddDays(-7);

            // Unlike the dashboard, this passes every filter from the bound model, and null
            // filters go through unchanged.
            WorkspacesWebLogRequest request = new WorkspacesWebLogRequest()
            {
                DateFrom = model.DateFrom,
                DateTo = model.DateTo,
                IsActive = model.IsActive,
                UserId = model.UserId,
                PortalId = model.PortalId,
                EventType = model.EventType
            };

            model.Logs = await _workspacesWebService.FetchWorkspaceWebLogs(request);
            model.Portals = await _workspacesWebService.GetPortals();
            model.Users = await _workspacesWebService.GetUsers();

            return View(model);
        }


        [HttpGet]
        public async Task<IActionResult> EditUser(int id)
        {
            var user = await _workspacesWebService.GetUser(id);
            var vm = new EditUserViewModel();
            // CopyProperties fills the form model from the loaded user record.
            vm.CopyProperties(user);
            return View(vm);
        }


        [HttpPost]
        public async Task<IActionResult> EditUser(EditUserViewModel model)
        {
            // Reloads the stored user so fields not on the form keep their values; only the eight
            // fields below are overwritten, each trimmed, and null input stays null.
            var user = await _workspacesWebService.GetUser(model.Id);
            user.Firstname = model.Firstname?.Trim();
            user.Surname = model.Surname?.Trim();
            user.Country = model.Country?.Trim();
            user.Function = model.Function?.Trim();
            user.ChargeCode = model.ChargeCode?.Trim();
            user.BillingContact = model.BillingContact?.Trim();
            user.SecondaryContact = model.SecondaryContact?.Trim();
            user.Firm = model.Firm?.Trim();
            
            await _workspacesWebService.UpdateUser(user);
            // Redirecting after the save means a browser refresh does not resubmit the form.
            return RedirectToAction("Users");
        }
    }
}
