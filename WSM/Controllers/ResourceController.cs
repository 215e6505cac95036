/*
 * Serves the pages and partial forms for regions, directories, bundles, images and email
 * templates, reading and saving records through the resources service. Directory alias changes and
 * updated WorkSpace images go through the workspace service, and the CloudWatch service supplies
 * latency and launch-time image strings for the directory cards. GET actions build view models.
 * The POST form handlers reload the stored entity, copy over only the editable fields and save it,
 * then answer with a JSON object holding a success flag and, on failure, the model-state errors.
 * Region adds and changes are audited only after the service call returns without throwing.
 */
using Directory = Models.Directory;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using Services;
using Services.AmazonWsm;
using WSM.ViewModels.Resource;

namespace WSM.Controllers;

/// <summary>
/// Manages regions,directories, images
/// </summary>
[Authorize(Policy = "Permissions.Navigation.Resources")]
public class ResourceController : WsmController
{
    /// <summary>
    /// Supplies the per-directory latency and launch-time image strings used only by
    /// GetDirectoryCards.
    /// </summary>
    private readonly IAmazonCloudWatchService _amazonCloudWatchService;

    /// <summary>
    /// Used for directory alias updates and for building updated WorkSpace images, apart from the
    /// stored records kept by the resources service.
    /// </summary>
    private readonly IAmazonWorkspaceService _amazonWorkspaceService;

    /// <summary>
    /// Read only for the AWS bundle list on the Bundles page and in the email edit form.
    /// </summary>
    private readonly IConfigurationService _configurationService;

    private readonly IResourcesService _resourcesService;

    /// <summary>
    /// Receives errors from image creation, which are not shown to the user.
    /// </summary>
    private readonly ILoggingService _loggingService;

    //Constructor and DI
    public ResourceController(IServiceBundle serviceBundle, IResourcesService resourcesService,
        IAmazonCloudWatchService awsCloudWatchService, IAmazonWorkspaceService awsWorkspaceService) : base(serviceBundle)
    {
        // Configuration and logging come from the shared service bundle, while the resources,
        // CloudWatch and workspace services are injected separately.
        _configurationService = serviceBundle.ConfigurationService;
        _loggingService = serviceBundle.LoggingService;
        _resourcesService = resourcesService;
        _amazonCloudWatchService = awsCloudWatchService;
        _amazonWorkspaceService = awsWorkspaceService;
    }


    [HttpGet]
    public async Task<ActionResult> AddRegion()
    {
        // A new, empty Region backs the add form, and MRR is filled from IsMRR for the partial
        // view.
        ChangeRegionViewModel viewModel = new()
        {
            Region = new Region(),
            MRR = await IsMRR()
        };

        return PartialView(viewModel);
    }

    [HttpPost]
    public async Task<ActionResult> AddRegion(ChangeRegionViewModel model)
    {
        // Validation failures use the same JSON shape as success, with success false and the
        // model-state errors as the message, and nothing is saved.
        if (!ModelState.IsValid)
            return Json(new
            {
                success = false,
                message = ModelStateErrors()
            });

        try
        {
            await _resourcesService.AddRegion(model.Region);
            // The audit entry is written only after AddRegion returns without throwing, so a
            // failed insert leaves no audit record.
            AddAudit("Region Added " + model.Region.RegionName, model.Region.SystemName, "");

            return Json(new
            {
                success = true
            });
        }
        catch (Exception ex)
        {
            // Any exception from the service becomes a model-state error holding the exception
            // message, returned in the failure JSON.
            ModelState.AddModelError("", ex.Message);
            return Json(new
            {
                success = false,
                message = ModelStateErrors()
            });
        }
    }

    /// <summary>
    ///     Get Bundles for view
    /// </summary>
    // GET
    public async Task<IActionResult> Bundles()
    {
        // Get portal configuration
        PortalConfiguration config = await _configurationService.GetConfiguration();

        // FilteredBundles is requested with an empty string argument, alongside the saved bundle
        // filter and the bundles with their WorkSpace counts.
        BundlesViewModel viewModel = new()
        {
            AWSBundles = config.AwsBundles,
            BundleFilter = await _resourcesService.GetBundleFilter(),
            Bundles = await _resourcesService.GetBundlesAndWorkSpaceCount(),
            FilteredBundles = await _resourcesService.GetFilteredBundles(string.Empty)
        };

        return View(viewModel);
    }

    /// <summary>
    ///     Gets change region form partial view
    /// </summary>
    /// <returns> ChangeRegionForm </returns>
    [HttpGet]
    public async Task<IActionResult> ChangeRegion(int id)
    {
        // The region is looked up by id for the edit form, and MRR is set the same way as in
        // AddRegion.
        ChangeRegionViewModel viewModel = new()
        {
            MRR = await IsMRR(),
            Region = await _resourcesService.GetRegion(id)
        };

        return PartialView(viewModel);
    }

    /// <summary>
    ///     Post change region form
    /// </summary>
    /// <param name="model"></param>
    /// <returns> Json response</returns>
    [HttpPost]
    public async Task<IActionResult> ChangeRegion(ChangeRegionViewModel model)
    {
        if (!ModelState.IsValid)
            return Json(new
            {
                success = false,
                message = ModelStateErrors()
            });

        try
        {
            // The stored region is reloaded so that only AppStreamAvailable and DrRegionName are
            // taken from the post. Every other posted Region field is ignored when saving.
            Region region = await _resourcesService.GetRegion(model.Region.Id);

            region.AppStreamAvailable = model.Region.AppStreamAvailable;
            region.DrRegionName = model.Region.DrRegionName;
            await _resourcesService.UpdateRegion(region);
            // The audit text and system name come from the posted model, not from the stored
            // region.
            AddAudit("Region Changed " + model.Region.RegionName, model.Region.SystemName, "");
        }
        catch (Exception ex)
        {
            ModelState.AddModelError("", ex.Message);
            return Json(new
            {
                success = false,
                message = ModelStateErrors()
            });
        }

        // Success is returned only when the load, the update and the audit all finish without an
        // exception.
        return Json(new
        {
            success = true
        });
    }

    public async Task<IActionResult> DeleteRegion(int id)
    {
        // The region is read before deletion so its SystemName is still available for the audit.
        // The null-conditional lets the audit run even when GetRegion returns null.
        Region region = await _resourcesService.GetRegion(id);
        await _resourcesService.DeleteRegion(id);
        AddAudit("Region Deleted ", region?.SystemName, User.Identity?.Name!);
        return RedirectToAction("Regions");
    }

    /// <summary>
    ///     Get Directories list
    /// </summary>
    /// <returns>Directories view</returns>
    // GET
    public async Task<IActionResult> Directories()
    {
        // The list view starts with empty latency and launch-time image lists. GetDirectoryCards
        // fills them in a separate request.
        var directories = await _resourcesService.GetDirectories();
        DirectoriesViewModel viewModel = new()
        {
            MMR = await IsMRR(),
            Directories = directories,
            LatencyImages = new List<string>(),
            LaunchTimeImages = new List<string>()
        };

        return View(viewModel);
    }

    /// <summary>
    ///     Gets Edit Directory Alias form
    /// </summary>
    /// <param name="id"></param>
    /// <returns>Edit Directory partial view</returns>
    [HttpGet]
    public async Task<IActionResult> EditDirectoryAlias(string id)
    {
        EditDirectoryAliasViewModel viewModel = new()
        {
            Directory = await _resourcesService.GetDirectory(id)
        };

        return PartialView(viewModel);
    }

    /// <summary>
    ///     Post Edit Directory Alias form
    /// </summary>
    /// <param name="model"></param>
    /// <returns>Json response</returns>
    [HttpPost]
    public async Task<IActionResult> EditDirectoryAlias(EditDirectoryAliasViewModel model)
    {
        try
        {
            // The stored directory is the base for the save, and the posted alias matters only
            // when it differs from the stored one.
            Directory item = await _resourcesService.GetDirectory(model.Directory.DirectoryId);

            if (item.DirectoryAlias != model.Directory.DirectoryAlias)
            {
                // The alias is changed through the workspace service before anything is saved. Any
                // result other than the exact string OK is reported as an existing alias, and the
                // record is left unchanged.
                string updated =
                    await _amazonWorkspaceService.UpdateDirectoryAlias(item.DirectoryId, model.Directory.DirectoryAlias,
                        item.DirectoryRegion, item.AccountId);
                if (updated != "OK")
                {
                    ModelState.AddModelError("", "Alias already created for this directory");
                    return Json(new
                    {
                        success = false,
                        message = ModelStateErrors()
                    });
                }

                // The stored alias changes only after the workspace service returns OK, which
                // keeps the record in step with the service.
                item.DirectoryAlias = model.Directory.DirectoryAlias;
            }

            // The standby directory and replication settings are copied on every save, whether or
            // not the alias changed.
            item.StandByDirectoryId = model.Directory.StandByDirectoryId;
            item.ReplicateToStandBy = model.Directory.ReplicateToStandBy;
            await _resourcesService.UpdateDirectory(item);
        }
        catch (Exception)
        {
            // The exception is not added to model state, so the message carries only errors that
            // were already recorded.
            return Json(new
            {
                success = false,
                message = ModelStateErrors()
            });
        }

        return Json(new
        {
            success = true,
            message = ""
        });
    }

    public async Task<IActionResult> GetDirectoryCards()
    {
        var directories = await _resourcesService.GetDirectories();
        // Directories whose id starts with wsd- are left out of the cards.
        DirectoriesViewModel model = new()
        {
            MMR = await IsMRR(),
            Directories = directories.Where(x => !x.DirectoryId.StartsWith("wsd-")).ToList(),
            LatencyImages = new List<string>(),
            LaunchTimeImages = new List<string>()
        };

        // The loop walks the unfiltered list but skips the same wsd- ids, so the nth latency and
        // launch-time entries line up with the nth filtered directory. For example, ids d-1, wsd-2
        // and d-3 give two directories and two images of each kind.
        foreach (var directory in directories)
            if (!directory.DirectoryId.StartsWith("wsd-"))
            {
                // Two CloudWatch calls per directory are awaited one after another, so load time
                // grows with the number of directories.
                model.LatencyImages.Add(await _amazonCloudWatchService.DirectoryLatency(directory.AccountId,
                    directory.DirectoryRegion, directory.DirectoryId, directory.DirectoryName));
                model.LaunchTimeImages.Add(await _amazonCloudWatchService.DirectoryLaunchTime(directory.AccountId,
                    directory.DirectoryRegion, directory.DirectoryId, directory.DirectoryName));
            }

        return PartialView(model);
    }

    /// <summary>
    ///     Get images
    /// </summary>
    /// <returns>Images view</returns>
    // GET
    public async Task<IActionResult> Images()
    {
        ImagesViewModel viewModel = new()
        {
            Images = await _resourcesService.GetImages()
        };
        return View(viewModel);
    }

    /// <summary>
    ///     Gets a list of added regions
    /// </summary>
    /// <returns>View for regions</returns>
    // GET
    public async Task<IActionResult> Regions()
    {
        RegionsViewModel viewModel = new()
        {
            MMR = await IsMRR(),
            Regions = await _resourcesService.GetRegions()
        };
        return View(viewModel);
    }

    /// <summary>
    ///     Updates the bundle filter
    /// </summary>
    public async Task UpdateBundleFilter(string filter)
    {
        // Saves the filter and returns no view, so the caller gets an empty response once the
        // service finishes.
        await _resourcesService.UpdateBundleFilter(filter);
    }

    /// <summary>
    ///     Gets image details
    /// </summary>
    /// <returns>Image partial view</returns>
    // GET
    public async Task<IActionResult> ViewImage(string id)
    {
        ImagesViewModel model = new()
        {
            Image = await _resourcesService.GetImage(id)
        };

        return PartialView(model);
    }

    public async Task<IActionResult> CreateUpdatedWorkspaceImage(string id)
    {
        try
        {
            // The image record supplies the account and region that the workspace service needs
            // alongside the image id.
            Image image = await _resourcesService.GetImage(id);

            await _amazonWorkspaceService.CreateUpdatedWorkspaceImage(image.Account, image.Region, id);
        }
        catch (Exception ex)
        {
            // Failures are logged at high severity and not shown to the user, and the redirect to
            // Images happens either way.
            _loggingService.CreateLog("Error creating updated WorkSpace image", nameof(ResourceController),
                nameof(CreateUpdatedWorkspaceImage), LoggingSeverity.High, ex);
        }

        return RedirectToAction(nameof(Images));
    }

    /// <summary>
    ///     Get email templates
    /// </summary>
    /// <returns>Email templates view</returns>
    // GET
    public async Task<IActionResult> EmailTemplates()
    {
        EmailTemplatesViewModel viewModel = new()
        {
            Emails = await _resourcesService.GetEmailTemplates()
        };
        return View(viewModel);
    }

    public async Task<IActionResult> EditEmailTemplate(int id)
    {
        var email = await _resourcesService.GetEmailTemplate(id);
        var config = await _configurationService.GetConfiguration();
        // The test recipient defaults to the current user's name. The null-forgiving operator
        // assumes an authenticated identity.
        var viewModel = new EmailTemplatesViewModel
        {
            Email = email,
            Subject = email.Subject,
            Message = email.Email,
            DisableEmail = email.DisableEmail,
            EmailTo = User.Identity!.Name
        };

        return PartialView(viewModel);
    }

    [HttpPost]
    public async Task<IActionResult> EditEmailTemplate(EmailTemplatesViewModel model)
    {
        try
        {
            // The stored template is reloaded, and only the subject, body and disable flag are
            // overwritten from the post.
            var email = await _resourcesService.GetEmailTemplate(model.Email.Id);
            email.Subject = model.Subject;
            email.DisableEmail = model.DisableEmail;
            email.Email = model.Message;
            await _resourcesService.UpdateEmailTemplate(email);
        }
        catch (Exception ex)
        {
            ModelState.AddModelError("", ex.Message);
            return Json(new
            {
                success = false,
                message = ModelStateErrors()
            });
        }

        // On success the message still carries ModelStateErrors, which the caller receives
        // alongside success true.
        return Json(new
        {
            success = true,
            message = ModelStateErrors()
        });
    }

    public IActionResult TestEmailTemplate(int id, string emailTo)
    {
        // Hands the template id and recipient to the resources service, then redirects back to the
        // template list.
        _resourcesService.TestEmailTemplate(id, emailTo);
        return RedirectToAction("EmailTemplates");
    }
}
