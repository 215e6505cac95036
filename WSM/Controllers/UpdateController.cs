/*
 * Serves an admin page for each manual refresh job against the AWS-backed services, plus the
 * endpoint that runs that job. Each page action fills an UpdateViewModel and renders the shared
 * "Update" view, with Url set to the name of the worker action in this controller that does the
 * job. Each worker action rejects non-admins with the "Unauthorised" partial, writes an audit
 * entry and calls one of the three injected services. It then finishes with the "Complete"
 * partial, either returned directly or reached by redirecting to Complete. The three service
 * fields are set once in the constructor and shared by all worker actions.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Services;
using Services.AmazonWsm;

namespace WSM.Controllers
{
	/// <summary>
	/// This policy gates every action, and all worker actions except UpdateWorkSpaces also check
	/// IsAdmin from the base class, so passing the policy alone is not enough to run them.
	/// </summary>
	[Authorize(Policy = "Permissions.Navigation.Update")]
	public class UpdateController : WsmController
	{
		private readonly IAmazonAppStreamService _amazonAppStreamService;

		private readonly IAmazonEc2Service _amazonEc2Service;

		private readonly IAmazonWorkspaceService _amazonWorkspaceService;

		public UpdateController(
			IServiceBundle serviceBundle,
			IAmazonWorkspaceService amazonWorkspaceService,
			IAmazonEc2Service amazonEc2Service,
			IAmazonAppStreamService amazonAppStreamService) : base(serviceBundle)
		{
			_amazonWorkspaceService = amazonWorkspaceService;
			_amazonEc2Service = amazonEc2Service;
			_amazonAppStreamService = amazonAppStreamService;
		}

		/// <summary>
		/// Page actions only render the waiting screen and do no work themselves; the Url value
		/// must equal a worker action name below, for example "UpdateAutoProvision", to point at
		/// the job that action runs.
		/// </summary>
		public IActionResult AutoProvision()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Auto Provision",
					Navigation = "Update-AutoProvision",
					PageTitle = "Auto Provision",
					Description = "Please wait whilst Auto Provisions are checked.",
					Url = "UpdateAutoProvision"
				};

			return View("Update", model);
		}

		public IActionResult AutoStopTimeout()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "AutoStop Timeout",
					Navigation = "Update-AutoStopTimeout",
					PageTitle = "Update Global AutoStop Timeout",
					Description = "Please wait whilst the global AutoStop timeout is updated.",
					Url = "UpdateAutoStopTimeout"
				};

			return View("Update", model);
		}

		public IActionResult CheckTasks()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Check Tasks",
					Navigation = "Update-CheckTasks",
					PageTitle = "Check Tasks",
					Description = "Please wait whilst Tasks are checked.",
					Url = "UpdateCheckTasks"
				};

			return View("Update", model);
		}

		/// <summary>
		/// Renders the Complete partial with an optional link as its model; when reached through
		/// RedirectToAction("Complete") with no route values, Url is null.
		/// </summary>
		public IActionResult Complete(string Url = null)
		{
			return PartialView("Complete", Url);
		}

		public IActionResult Directories()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Update Directories",
					Navigation = "Update-Directories",
					PageTitle = "Update Directories",
					Description = "Please wait whilst Directories are updated.",
					Url = "UpdateDirectories"
				};

			return View("Update", model);
		}

		public IActionResult DynamicApps()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Dynamic Apps",
					Navigation = "Update-DynamicApps",
					PageTitle = "Update Dynamic Apps",
					Description = "Please wait whilst Dynamic Apps are updated.",
					Url = "UpdateDynamicApps"
				};

			return View("Update", model);
		}

		public IActionResult Fleets()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Fleets",
					Navigation = "Update-Fleets",
					PageTitle = "Update Fleets",
					Description = "Please wait whilst the Fleets are updated.",
					Url = "UpdateFleets"
				};

			return View("Update", model);
		}

		public IActionResult FleetUsage()
		{
			// Url here is "UpdateFleetUsuage", spelt exactly as the worker action name below; the
			// two must stay identical.
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Fleet Usuage",
					Navigation = "Update-FleetUsauge",
					PageTitle = "Update Fleet Usuage",
					Description = "Please wait whilst Fleet Usuage is updated.",
					Url = "UpdateFleetUsuage"
				};

			return View("Update", model);
		}

		public IActionResult Orphans()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Update Orphans",
					Navigation = "Update-Orphans",
					PageTitle = "Update Orphans",
					Description = "Please wait whilst Orhpans are updated.",
					Url = "UpdateOrphans"
				};

			return View("Update", model);
		}

		public IActionResult SessionData()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Session Data",
					Navigation = "Update-SessionData",
					PageTitle = "Update Session Data",
					Description = "Please wait whilst Session Data is updated.",
					Url = "UpdateSessionData"
				};

			return View("Update", model);
		}

		public IActionResult SyncGroups()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Sync Groups",
					Navigation = "Update-SyncGroups",
					PageTitle = "Sync Groups",
					Description = "Please wait whilst App Groups are synced.",
					Url = "UpdateSyncGroups"
				};

			return View("Update", model);
		}

		public IActionResult Tags()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Update Tags",
					Navigation = "Update-Tags",
					PageTitle = "Update Tags",
					Description = "Please wait whilst Tags are updated.",
					Url = "UpdateTags"
				};

			return View("Update", model);
		}

		/// <summary>
		/// The check is awaited, so the Complete partial comes back only after the service call
		/// finishes; an exception from the service means Complete is never returned.
		/// </summary>
		public async Task<IActionResult> UpdateAutoProvision()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			// The audit entry is written before the service call, so a run that fails still leaves
			// a record that it was started.
			AddAudit("User", "User started manual Auto Provision check");

			await _amazonWorkspaceService.CheckAutoProvision();

			return PartialView("Complete");
		}

		public async Task<IActionResult> UpdateAutoStopTimeout()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			AddAudit("User", "User started global AutoStop update");

			await _amazonWorkspaceService.UpdateGlobalAutoStop();

			return PartialView("Complete");
		}

		public async Task<IActionResult> UpdateCheckTasks()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			AddAudit("User", "User started manual Check Tasks update");

			await _amazonWorkspaceService.CheckTasks();

			return PartialView("Complete");
		}

		public IActionResult UpdateDirectories()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			AddAudit("User", "User started manual Directories update");

			// Directories are updated with the signed-in user's name before their subnets; neither
			// result is inspected before Complete is returned.
			_amazonWorkspaceService.UpdateDirectories(this.User.Identity.Name);
			_amazonEc2Service.UpdateDirectorySubnets();

			return PartialView("Complete");
		}

		public async Task<IActionResult> UpdateDynamicApps()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			AddAudit("User", "User started manual session data update");

			await _amazonAppStreamService.CreateAppStreamFiles();

			return PartialView("Complete");
		}

		public async Task<IActionResult> UpdateFleets()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			AddAudit("User", "User started manual fleet update");

			await _amazonAppStreamService.UpdateFleets();

			return PartialView("Complete");
		}

		public async Task<IActionResult> UpdateFleetUsuage()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			AddAudit("User", "User started manual fleet usuage update");

			await _amazonAppStreamService.UpdateFleetUsage();

			return PartialView("Complete");
		}

		public IActionResult UpdateOrphans()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			AddAudit("User", "User started manual Orphans update");

			// Runs no service call; instead it hands the Complete partial the URL of the Report
			// controller's Orphaned action, built with Url.Action, as its model.
			return PartialView("Complete", Url.Action("Orphaned", "Report"));
		}

		public async Task<IActionResult> UpdateSessionData()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			AddAudit("User", "User started manual session data update");

			await _amazonAppStreamService.UpdateSessionData();

			return PartialView("Complete");
		}

		public async Task<IActionResult> UpdateSyncGroups()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			AddAudit("User", "User started manual Dynamic App Group sync");

			await _amazonAppStreamService.SyncAppGroups();

			return PartialView("Complete");
		}

		public async Task<IActionResult> UpdateTags()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			AddAudit("User", "User started manual Tags update");

			await _amazonWorkspaceService.UpdateAllWorkSpaceTags();

			// Unlike most worker actions, this one redirects to Complete rather than returning the
			// partial, so the client receives a redirect and the final page is rendered with a
			// null Url.
			return RedirectToAction("Complete");
		}

		/// <summary>
		/// Authorised by this extra policy on top of the class policy instead of an IsAdmin check,
		/// so non-admin users holding the ManualUpdate permission can run it; the signed-in user's
		/// name is passed to the service.
		/// </summary>
		[Authorize(Policy = "Permissions.WorkSpace.ManualUpdate")]
		public async Task<IActionResult> UpdateWorkSpaces()
		{
			var userName = this.User.Identity.Name;

			AddAudit("User", "User started manual WorkSpaces update");

			await _amazonWorkspaceService.UpdateWorkSpaces(userName);

			return RedirectToAction("Complete");
		}

		public IActionResult UpdateWorkSpacesFull()
		{
			if(!IsAdmin)
			{
				return PartialView("Unauthorised");
			}

			var userName = this.User.Identity.Name;

			AddAudit("User", "User started full manual WorkSpaces update");

			// Blocks on the task with GetAwaiter().GetResult(), so the request does not return
			// until the full update completes, and any exception surfaces directly rather than
			// wrapped in an AggregateException.
			_amazonWorkspaceService.FullUpdateWorkSpaces(userName).GetAwaiter().GetResult();

			return RedirectToAction("Complete");
		}

		public IActionResult WorkSpaces()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Update WorkSpaces",
					Navigation = "Update-WorkSpaces",
					PageTitle = "Update WorkSpaces",
					Description = "Please wait whilst existing WorkSpaces are updated.",
					Url = "UpdateWorkSpaces"
				};

			return View("Update", model);
		}

		/// <summary>
		/// Differs from WorkSpaces only in pointing at UpdateWorkSpacesFull, which requires
		/// IsAdmin, whereas UpdateWorkSpaces is gated by the ManualUpdate policy.
		/// </summary>
		public IActionResult WorkSpacesFull()
		{
			ViewModels.Update.UpdateViewModel model =
				new ViewModels.Update.UpdateViewModel()
				{
					Title = "Update WorkSpaces (Full)",
					Navigation = "Update-WorkSpaces-Full",
					PageTitle = "Update WorkSpaces (Full)",
					Description = "Please wait whilst all WorkSpaces are synchronised.",
					Url = "UpdateWorkSpacesFull"
				};

			return View("Update", model);
		}
	}
}
