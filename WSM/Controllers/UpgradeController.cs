/*
 * Shows the portal's current and latest available versions and launches an external updater
 * program. Update first waits on IsSetup from the base class, then builds its view model from the
 * stored configuration, GetLatestVersion and the _VERSION value, while RunUpdate starts the
 * updater process and returns straight away.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using WSM.Configuration;
using Services;

namespace WSM.Controllers
{
	public class UpgradeController : WsmController
	{
		private readonly IDbContextFactory<WsmContext> _contextFactory;
		private readonly DatabaseSettings _databaseSettings;
		private readonly IWebHostEnvironment _env;
		private readonly IConfigurationService _configurationService;
		private readonly UserManager<WsmUser> _userManager;
		private readonly RoleManager<IdentityRole> _roleManager;
		private readonly IUserStore<WsmUser> _userStore;
		private readonly IUserEmailStore<WsmUser> _emailStore;

		public UpgradeController(
			IDbContextFactory<WsmContext> contextFactory,
			DatabaseSettings databaseSettings,
			IWebHostEnvironment env,
			IConfigurationService configurationService,
			UserManager<WsmUser> userManager,
			RoleManager<IdentityRole> roleManager,
			IServiceBundle serviceBundle)
			: base(serviceBundle)
		{
			_contextFactory = contextFactory;
			_databaseSettings = databaseSettings;
			_env = env;
			_configurationService = configurationService;
			_userManager = userManager;
			_roleManager = roleManager;
		}

		public async Task<IActionResult> Update()
		{
			await IsSetup();

			var model = new ViewModels.Setup.UpdateViewModel
			{
				Configuration = await _configurationService.GetConfiguration(),
				LatestVersion = await GetLatestVersion(),
				PortalVersion = _VERSION
			};

			return View(model);
		}

		/// <summary>
		/// Starts WsmUpdate.exe from the wsmupdater folder under the content root, passing
		/// releaseType as its only argument when it is non-empty. Output and error are redirected
		/// and read asynchronously so the child does not stall on full pipes, and the method
		/// returns without waiting for the process to exit.
		/// </summary>
		public async Task RunUpdate(string releaseType)
		{
			string appPath = Path.Combine(_env.ContentRootPath + "/wsmupdater/", "WsmUpdate.exe");
			var startInfo = new ProcessStartInfo
			{
				FileName = appPath,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};

			if(!string.IsNullOrEmpty(releaseType))
			{
				startInfo.ArgumentList.Add(releaseType);
			}

			var process = new Process
			{
				StartInfo = startInfo,
				EnableRaisingEvents = true
			};

			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			return;
		}
	}
}
