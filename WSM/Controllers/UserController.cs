/*
 * Lets security administrators list, search and inspect Identity users, change their roles,
 * confirm emails, start password resets, delete accounts and send registration invitations. Every
 * action goes through UserManager or RoleManager, and list views load matching users ordered by
 * email, then page them in memory with X.PagedList. POST actions validate the antiforgery token,
 * and several add a narrower policy or the SuperAdmin role on top of the class policy.
 */
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Models;
using X.PagedList;
using Services;
using System.Text;
using WSM.ViewModels.Setup;
using WSM.ViewModels.User;

namespace WSM.Controllers
{
	[Authorize(Policy = "Permissions.Navigation.Security")]
	public class UserController : Controller
	{
		private readonly RoleManager<IdentityRole> _roleManager;
		private readonly UserManager<WsmUser> _userManager;
		private readonly ICommunicationService _communicationService;
		private readonly IConfigurationService _configurationService;

		public UserController(
			UserManager<WsmUser> userManager,
			RoleManager<IdentityRole> roleManager,
			ICommunicationService communicationService,
			IServiceBundle serviceBundle)
		{
			_roleManager = roleManager;
			_userManager = userManager;
			_communicationService = communicationService;
			_configurationService = serviceBundle.ConfigurationService;
		}

		public async Task<IActionResult> Index(int? page)
		{
			var user = await _userManager.GetUserAsync(this.User);

			IndexViewModel model = new IndexViewModel()
			{
				Users = await _userManager.Users.OrderBy(x => x.Email).ToListAsync()
			};

			// A missing page number means the first page; the page size comes from the view
			// model's Pages value, and the whole user list is loaded before paging.
			var pageNumber = page ?? 1;
			var pageSize = model.Pages;

			model.Users = model.Users.ToPagedList(pageNumber, pageSize);

			return View(model);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> Index(IndexViewModel model, int? page)
		{
			var user = await _userManager.GetUserAsync(this.User);

			if(string.IsNullOrEmpty(model.SearchUser))
			{
				model.Users = await _userManager.Users.OrderBy(x => x.Email).ToListAsync();
			}
			else
			{
				// The search is a substring match on Email, so "admin" matches any address
				// containing it; an empty search returns every user.
				model.Users = await _userManager.Users.Where(u => u.Email.Contains(model.SearchUser)).OrderBy(x => x.Email).ToListAsync();
			}

			var pageNumber = page ?? 1;
			var pageSize = model.Pages;

			model.Users = model.Users.ToPagedList(pageNumber, pageSize);

			return View(model);
		}

		public async Task<IActionResult> Details(string id)
		{
			var user = await _userManager.GetUserAsync(this.User);
			var user2 = await _userManager.FindByIdAsync(id);
			if(user2 is null)
			{
				return NotFound();
			}
			var userRoles = await _userManager.GetRolesAsync(user2);

			DetailsViewModel model = new DetailsViewModel
			{
				UserId = id,
				User = user2,
				Roles = _roleManager.Roles.Select(x => x.Name).OrderBy(x => x).ToList(),
				UserRoles = userRoles.ToList(),
				EmailConfirmed = user2.EmailConfirmed
			};

			return View(model);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		[Authorize(Policy = "Permissions.Users.Modify")]
		public async Task<IActionResult> AddRoleToUser(string userId, string roleId)
		{
			var user = await _userManager.FindByIdAsync(userId);

			if(user != null)
			{
				// roleId is passed where AddToRoleAsync expects a role name; an unknown user is
				// ignored and the page simply redirects back.
				await _userManager.AddToRoleAsync(user, roleId);
			}

			return RedirectToAction("Details", new { id = userId });
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		[Authorize(Policy = "Permissions.Users.Modify")]
		public async Task<IActionResult> RemoveRoleFromUser(string userId, string roleId)
		{
			var user = await _userManager.FindByIdAsync(userId);

			if(user != null)
			{
				await _userManager.RemoveFromRoleAsync(user, roleId);
			}

			return RedirectToAction("Details", new { id = userId });
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		[Authorize(Roles = "SuperAdmin")]
		public async Task<IActionResult> ConfirmUserEmail(string userId)
		{
			var user = await _userManager.FindByIdAsync(userId);
			if(user is null)
			{
				TempData["Status"] = $"Error: User Not Found with ID '{userId}'";
				return RedirectToAction("Details", "User", new { id = userId });
			}

			if(user.EmailConfirmed is true)
			{
				TempData["Status"] = "Error: User Email Already Confirmed";
				return RedirectToAction("Details", "User", new { id = userId });
			}

			// A token is generated and consumed at once, so the address is marked confirmed
			// without the user acting on any email; failures are left in TempData for the Details
			// request.
			string emailConfirmationToken = await _userManager.GenerateEmailConfirmationTokenAsync(user);

			var result = await _userManager.ConfirmEmailAsync(user, emailConfirmationToken);
			if(!result.Succeeded)
			{
				TempData["Status"] = "Error: User Email Could Not Be Confirmed";
			}

			return RedirectToAction("Details", "User", new { id = userId });
		}

		[Authorize(Roles = "SuperAdmin")]
		public async Task<IActionResult> ResetUserPassword(string id)
		{
			var user = await _userManager.FindByIdAsync(id);
			if(user is null)
			{
				return NotFound();
			}
			var code = await _userManager.GeneratePasswordResetTokenAsync(user);
			// The reset token is UTF-8 encoded and then Base64Url encoded so it can travel as a
			// query value to the Identity ResetPassword page.
			return RedirectToPage("/Account/ResetPassword", new { area = "Identity", code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(code)) });
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task<IActionResult> RemoveUser(string id)
		{
			var user = await _userManager.FindByIdAsync(id);
			if(user is null)
			{
				return NotFound();
			}

			// Returns to the user list whatever DeleteAsync reports.
			await _userManager.DeleteAsync(user);

			return RedirectToAction("Index");
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public async Task InviteUser(string emailAddress)
		{
			var config = await _configurationService.GetConfiguration();

			// Builds an absolute link to the Identity Register page using the current request's
			// scheme, and the message is sent from the configured FromEmail address; the action
			// returns no view, so the response has an empty body.
			var callbackUrl = Url.Page(
				"/Account/Register",
				pageHandler: null,
				values: new { area = "Identity" },
				protocol: Request.Scheme);

			var message = $"<p>You have been invited to register for WorkSpaces Manager, please click <a href=\"{callbackUrl}\">this link</a>.</p>";
			await _communicationService.SendSimpleCommunication(message, "WorkSpaces Manager Invitation", config.FromEmail, emailAddress);
		}
	}
}
