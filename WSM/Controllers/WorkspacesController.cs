/*
 * Serves the pages and JSON endpoints for viewing and administering Amazon WorkSpaces. Most
 * actions load the portal's stored workspace record through IWorkspacesService, then read or
 * change the live workspace through IAmazonWorkspaceService, using that record's account and
 * region. GET actions build view models for partial dialogs. The matching POST actions return JSON
 * objects whose Valid flag and Error text tell the caller the outcome, and most of them catch
 * exceptions and report the message there. The details view joins the stored record with
 * CloudWatch metrics and logs, an optional Active Directory lookup and stored utilisation stats.
 * Bulk work runs in two steps: ProcessSelected offers the permitted actions, then BulkProcess
 * re-checks the policy and applies the chosen action id to every selected workspace.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Models;
using Models.Dto;
using Models.Filtering;
using Services;
using Services.AmazonWsm;
using WSM.ViewModels.Workspaces;


namespace WSM.Controllers
{
    /// <summary>
    /// Every action here first requires the navigation policy. Several actions then add a stricter
    /// policy, either through their own attribute or by calling UserHasPolicyAsync at run time.
    /// </summary>
    [Authorize(Policy = "Permissions.Navigation.Workspaces")]
    public class WorkspacesController : WsmController
    {
        /// <summary>
        /// Injected collaborators. The constructor takes the workspace, configuration and logging
        /// services from the shared service bundle and receives the rest directly.
        /// </summary>
        private IAmazonCloudWatchService _amazonCloudWatchService { get; set; }
        private IAmazonWorkspaceService _amazonWorkspaceService { get; set; }
        private IConfigurationService _configurationService { get; set; }
        private ITaskService _taskService { get; set; }
        private IWorkspacesService _workspaceService { get; set; }
        private IResourcesService _resourcesService { get; set; }
        private IAuthorizationService _authorizationService { get; set; }
        private IHttpContextAccessor _httpContextAccessor { get; set; }
        private Services.ILoggingService _loggingService { get; set; }
        
        /// <summary>
        /// Only stores the dependencies. All per-request state comes from the action arguments and
        /// from User.
        /// </summary>
        public WorkspacesController(IServiceBundle serviceBundle, IAmazonCloudWatchService cloudWatch, IAmazonWorkspaceService amazonWorkspaceService, ITaskService taskService, IResourcesService resourcesService, IAuthorizationService authorizationService, IHttpContextAccessor httpContextAccessor) : base(serviceBundle)
        {
            _workspaceService = serviceBundle.WorkspacesService;
            _configurationService = serviceBundle.ConfigurationService;
            _amazonCloudWatchService = cloudWatch;
            _amazonWorkspaceService = amazonWorkspaceService;
            _taskService = taskService;
            _resourcesService = resourcesService;
            _authorizationService = authorizationService;
            _httpContextAccessor = httpContextAccessor;
            _loggingService = serviceBundle.LoggingService;
        }
        
        /// <summary>
        /// The dialog offers only ALWAYS_ON and AUTO_STOP. It dereferences the record without a
        /// null check, so the id must match a stored workspace.
        /// </summary>
        public async Task<IActionResult> ChangeMode(int id)
        {
            var ws = _workspaceService.GetWorkspace(id);
            var model = new ChangeModeViewModel
            {
                DirectoryWorkspaceId = id,
                WorkSpaceId = ws.WorkSpId,
                RunningModes = new List<RunningMode>() { RunningMode.ALWAYS_ON, RunningMode.AUTO_STOP }
            };
            return PartialView( model);
        }

        /// <summary>
        /// Bundles are looked up for the workspace's own account and region, so the dialog lists
        /// only bundles that exist where the workspace lives.
        /// </summary>
        public async Task<IActionResult> Migrate(int id)
        {
            var ws = _workspaceService.GetWorkspace(id);
            var model = new MigrateViewModel();
            model.DirectoryWorkspaceId = id;
            model.WorkSpaceId = ws.WorkSpId;
            model.Bundles = await _resourcesService.GetBundles(ws.Account, ws.Region);
            return PartialView(model);
        }

        [HttpPost]
        public async Task<IActionResult> Migrate(MigrateViewModel model)
        {
            // The POST handlers re-read the record by DirectoryWorkspaceId. They take the account,
            // region and AWS WorkSpace id from that record, not from the posted form.
            var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
            if (ws == null)
            {
                return Json(new { Valid = false, Error = "WorkSpace not found" });
            }
            try
            {
                if (ModelState.IsValid)
                {
                    // Migration is sent to AWS with the stored WorkSpace id. Only an HTTP 200
                    // response counts as success, and only then is an audit entry written.
                    var migrate = await _amazonWorkspaceService.MigrateWorkspace(ws.Account, ws.Region,
                        model.BundleId, ws.WorkSpId);

                    if (migrate.HttpStatusCode == HttpStatusCode.OK)
                    {
                        AddAudit("Migrate WorkSpace to " + model.BundleId, ws.WorkSpId, ws.Username);
                        return Json(new { Valid = true });
                    }
                    // A response other than 200 is reported as its status code with Valid = false,
                    // and no audit entry is written.
                    return Json(new { Valid = false, Error = $"Bad response when creating tag: {migrate.HttpStatusCode}" });
                }
                return Json(new { Valid = false, Error = "Invalid data" });
            }
            catch (Exception ex)
            {
                return Json(new { Valid = false, Error = ex.Message });
            }
        }
        
        /// <summary>
        /// Pre-fills the dialog with the stored reboot hour, which may be null.
        /// </summary>
        public async Task<IActionResult> ChangeRebootHour(int id)
        {
            var ws = _workspaceService.GetWorkspace(id);
            var model = new ChangeRebootHourViewModel
            {
                DirectoryWorkspaceId = id,
                WorkSpaceId = ws.WorkSpId,
                RebootHour = ws.Reboothour
            };
            return PartialView(model);
        }

        [HttpPost]
        public async Task<IActionResult> ChangeRebootHour(ChangeRebootHourViewModel model)
        {
            var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
            if (ws == null)
            {
                return Json(new { Valid = false, Error = "WorkSpace not found" });
            }
            try
            {
                if (ModelState.IsValid)
                {
                    // Only hours 0 to 23 are kept. Any other value, such as -1, 24 or null, clears
                    // the stored hour to null instead of being rejected.
                    if (model.RebootHour >=0 && model.RebootHour <= 23)
                    {
                        ws.Reboothour = model.RebootHour;
                    }
                    else
                    {
                        ws.Reboothour = null;
                    }
                    // This change is saved only to the portal database; no AWS call is made here.
                    await _workspaceService.UpdateWorkspace(ws);
                    AddAudit("Change Reboot Time", ws.WorkSpId, "Owner");
                    return Json(new { Valid = true });
                }
                return Json(new { Valid = false, Error = "Invalid data" });
            }
            catch (Exception ex)
            {
                return Json(new { Valid = false, Error = ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> ChangeMode(ChangeModeViewModel model)
        {
            var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
            if (ws == null)
            {
                return Json(new { Valid = false, Error = "WorkSpace not found" });
            }
            try
            {
                if (ModelState.IsValid)
                {
                    var properties = new WorkspaceProperties()
                    {
                        RunningMode = model.RunningMode
                    };

                    // For AUTO_STOP, the posted value is read as hours, capped at 16 and defaulted
                    // to 1 when missing. The conditional parses as (AutoStopTime > 16) ? 16 :
                    // (AutoStopTime ?? 1). For example, 20 becomes 16 (960 minutes), null becomes
                    // 1 (60 minutes) and 3 gives 180 minutes.
                    if (model.RunningMode == RunningMode.AUTO_STOP)
                    {
                        model.AutoStopTime = model.AutoStopTime > 16 ? 16 : model.AutoStopTime ?? 1;
                        properties.RunningModeAutoStopTimeoutInMinutes = (int)model.AutoStopTime.Value * 60;
                        // The same minute value is kept on the portal record and saved before the
                        // AWS call. If the AWS call then fails, the stored minutes have already
                        // changed.
                        ws.AutoStopMinutes = (int)model.AutoStopTime.Value * 60;
                        await _workspaceService.UpdateWorkspace(ws);
                    }
                    
                    // For ALWAYS_ON, the properties carry only the running mode, and the stored
                    // AutoStopMinutes is left as it was.
                    var request = new ModifyWorkspacePropertiesRequest()
                    {
                        WorkspaceProperties = properties,
                        WorkspaceId = ws.WorkSpId,
                    };

                    await _amazonWorkspaceService.ModifyWorkspaceProperties(request, ws.Account, ws.Region);
                    AddAudit("Change WorkSpace Mode to " + model.RunningMode, model.WorkSpaceId, User.Identity.Name);
                    return Json(new { Valid = true });
                }
                return Json(new { Valid = false, Error = "Invalid data" });
            }
            catch (Exception ex)
            {
                return Json(new { Valid = false, Error = ex.Message });
            }
        }
        
        /// <summary>
        /// The dialog proposes the other protocol. A stored "WSP" suggests "PCOIP", and any other
        /// stored value, including null, suggests "WSP".
        /// </summary>
        public async Task<IActionResult> ChangeProtocol(int id)
        {
            var ws = _workspaceService.GetWorkspace(id);
            var model = new ChangeProtocolViewModel
            {
                DirectoryWorkspaceId = id,
                WorkSpaceId = ws.WorkSpId,
                Protocol = ws.Protocol == "WSP" ? "PCOIP" : "WSP"
            };
            return PartialView(model);
        }

        [HttpPost]
        public async Task<IActionResult> ChangeProtocol(ChangeProtocolViewModel model)
        {
            var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
            if (ws == null)
            {
                return Json(new { Valid = false, Error = "WorkSpace not found" });
            }
            try
            {
                if (ModelState.IsValid)
                {
                    
                    // Protocols is sent as a one-element list, so the posted protocol replaces the
                    // workspace's protocol setting.
                    var properties = new WorkspaceProperties()
                    {
                        Protocols = new List<string>() {model.Protocol}
                    };
                    
                    // This request uses the posted WorkSpaceId, while Account and Region come from
                    // the record looked up by DirectoryWorkspaceId.
                    var request = new ModifyWorkspacePropertiesRequest()
                    {
                        WorkspaceProperties = properties,
                        WorkspaceId = model.WorkSpaceId,
                    };

                    await _amazonWorkspaceService.ModifyWorkspaceProperties(request, ws.Account, ws.Region);
                    return Json(new { Valid = true });
                }
                return Json(new { Valid = false, Error = "Invalid data" });
            }
            catch (Exception ex)
            {
                return Json(new { Valid = false, Error = ex.Message });
            }
        }

        public async Task<IActionResult> ChangeType(int id)
        {
            var ws = _workspaceService.GetWorkspace(id);
            // All seven compute types are offered whatever the current type. AWS decides whether a
            // given change is allowed.
            var model = new ChangeTypeViewModel
            {
                DirectoryWorkspaceId = id,
                WorkSpaceId = ws.WorkSpId,
                ComputeTypes = new List<Compute>()
                {
                    Compute.VALUE_TYPE, Compute.STANDARD, Compute.PERFORMANCE, Compute.POWER, Compute.GRAPHICS,
                    Compute.POWERPRO, Compute.GRAPHICSPRO
                }
            };
            return PartialView(model);
        }

        [HttpPost]
        public async Task<IActionResult> ChangeType(ChangeTypeViewModel model)
        {
            var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
            if (ws == null)
            {
                return Json(new { Valid = false, Error = "WorkSpace not found" });
            }
            try
            {
                if (ModelState.IsValid)
                {
                    var properties = new WorkspaceProperties()
                    {
                        ComputeTypeName = model.ComputeType
                    };
                    
                    var request = new ModifyWorkspacePropertiesRequest()
                    {
                        WorkspaceId = ws.WorkSpId,
                        WorkspaceProperties = properties
                    };

                    await _amazonWorkspaceService.ModifyWorkspaceProperties(request, ws.Account, ws.Region);
                    AddAudit("Change Compute to " + model.ComputeType, model.WorkSpaceId, User.Identity.Name);
                    return Json(new { Valid = true });
                }
                return Json(new { Valid = false, Error = "Invalid data" });
            }
            catch (Exception ex)
            {
                return Json(new { Valid = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Builds the list of volume sizes in GiB that the user may choose from, based on the
        /// current root and user volume sizes.
        /// </summary>
        public async Task<IActionResult> ChangeVolume(int id)
        {
            var ws = _workspaceService.GetWorkspace(id);
            var model = new ChangeVolumeViewModel()
            {
                DirectoryWorkspaceId = id,
                WorkSpaceId = ws.WorkSpId,
                RootVolumeSizeGib = ws.RootVolume,
                UserVolumeSizeGib = ws.UserVolume,
                VolumeList = new List<string>() {"Root Volume", "User Volume"},
                VolumeOptions = new List<int>()
            };

            var root = ws.RootVolume;
            var user = ws.UserVolume;
            
            // The user volume gets its own small steps. Below 50 it offers 50, and at exactly 50
            // it offers 80. Above 50 neither is offered.
            if (user < 50)
            {
                model.VolumeOptions.Add(50);
            }
            else if (user == 50)
            {
                model.VolumeOptions.Add(80);
            }
            
            // Each fixed size is offered if at least one volume is still smaller than it. For
            // example, root 175 and user 100 skip 100 and offer 125 through 500. Root 80 and user
            // 50 offer 80 from the step above and then 100 through 500.
            foreach (var volSize in new[]{100, 125, 150, 175, 200, 250, 300, 400, 500})
            {
                if (!(root < volSize) && !(user < volSize))
                {
                    continue;
                }
                model.VolumeOptions.Add(volSize);
            }
            
            return PartialView(model);
        }
        
        [HttpPost]
        public async Task<IActionResult> ChangeVolume(ChangeVolumeViewModel model)
        {
            var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
            if (ws == null)
            {
                return Json(new { Valid = false, Error = "WorkSpace not found" });
            }
            try
            {
                if (ModelState.IsValid)
                {
                    var properties = new WorkspaceProperties();
                    // Any SelectedVolume other than exactly "Root Volume" changes the user volume.
                    // SelectedVolumeSize must have a value, or .Value throws, and that exception
                    // is reported as the JSON error.
                    if (model.SelectedVolume == "Root Volume")
                    {
                        properties.RootVolumeSizeGib = model.SelectedVolumeSize.Value;
                    }
                    else
                    {
                        properties.UserVolumeSizeGib = model.SelectedVolumeSize.Value;
                    }

                    var request = new ModifyWorkspacePropertiesRequest()
                    {
                        WorkspaceProperties = properties,
                        WorkspaceId = ws.WorkSpId
                    };

                    await _amazonWorkspaceService.ModifyWorkspaceProperties(request, ws.Account, ws.Region);
                    AddAudit($"Change WorkSpace {model.SelectedVolume} to {model.SelectedVolumeSize}", ws.WorkSpId, User.Identity.Name);
                    return Json(new { Valid = true });
                }
                return Json(new { Valid = false, Error = "Invalid data" });
            }
            catch (Exception ex)
            {
                return Json(new { Valid = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Returns a one-line batch file that starts a remote-control client against the given
        /// host. The client runs with the domain NetBIOS name and the remote user and decrypted
        /// password taken from configuration.
        /// </summary>
        public async Task<IActionResult> Dameware(string id)
        {
            var configuration = await _configurationService.GetConfiguration();
            var ms = new MemoryStream();
            var writer = new StreamWriter(ms);
            writer.Write('"');
            writer.Write("C:\\Program Files (x86)\\SolarWinds\\DameWare Remote Support\\dwrcc.exe");
            writer.Write('"');
            // The host name is filtered through SanitizeHostName before it goes into the command
            // line. The configuration values are written as they are.
            writer.WriteLine(" -c: -m:" + SanitizeHostName(id) + " -d:" + configuration.NetBiosName + " -u:" + configuration.RemoteUser +
                             " -p:" + configuration.RemotePwdDecrypted);
            writer.Flush();
            writer.Close();
            // MemoryStream.ToArray still returns the written bytes after the writer has closed the
            // stream, which is why the bytes are read after Close.
            return File(ms.ToArray(), "text/plain", "dameware.bat");

        }

        public async Task<string> GetLDAP(string searchDomain)
        {
            var configuration = await _configurationService.GetConfiguration();
            if (configuration.DisableLDAPs == true)
            {
                //Use non secure LDAP, if LDAPs is disabled
                return "LDAP://" + searchDomain.Trim();
            }
            else
            {
                //Use secure LDAPs
                return "LDAP://" + searchDomain.Trim() + ":636";
            }
        }
        
        /// <summary>
        /// Fills the list page's display switches and region list. The rows themselves are fetched
        /// separately through JsonWorkspaceData.
        /// </summary>
        public async Task<IActionResult> Index(IndexViewModel model)
        {
            var customSettings = await _configurationService.GetCustomSettings();
            model.IsMmr = await IsMRR();
            model.ShowUsername = customSettings.DisplayUsername;
            model.ShowDisplayName = customSettings.DisplayRealName;
            model.Regions = await _resourcesService.GetRegions();
            return View(model);
        }

        [HttpPost]
        public IActionResult JsonWorkspaceData(WorkspaceDataRequest request)
        {
            // Overwrites any client-sent Username with the signed-in identity, so the filtered
            // list is always built for the caller.
            request.Username = User.Identity.Name;
            // create paginated response from request
            var response = _workspaceService.GetFilteredOrderedWorkspaceList(request);

            return Ok(response);
        }
        
        public async Task<IActionResult> GenerateWorkspaceExport()
        {
            var list = await _workspaceService.GetWorkspacesForExport(User.Identity.Name);
            var stream = Utilities.CsvHelper.ConvertToCsvStream(list);
            // The file name carries the local server time as year, month, day, hour and minute, so
            // exports taken within the same minute get the same name.
            var fileName = $"WorkSpaces-{DateTime.Now:yyyyMMddHHmm}.csv";
            return File(stream, "text/csv", fileName);
        }

        /// <summary>
        /// Loads the workspace's current AWS tags, then optionally narrows the new-tag form to a
        /// configured tag name. The page reloads with tagNameId when the user picks a name.
        /// </summary>
        public async Task<IActionResult> ManageTags(int id, int? tagNameId)
        {
            var configuration = await _configurationService.GetConfiguration();
            var ws = _workspaceService.GetWorkspace(id);
            var client = await _amazonWorkspaceService.GetWorkSpaceClient(ws.Account, ws.Region);
            var tagsResponse = await _amazonWorkspaceService.GetWorkSpaceTags(ws.WorkSpId, ws.Region, client, ws.Account);
            var model = new ManageTagsViewModel()
            {
                DirectoryWorkspaceId = id,
                WorkSpaceId = ws.WorkSpId,
                Tags = tagsResponse.TagList,
                TagValues = new List<TagValue>()
            };

            // FixedTags is set whenever configured tag names are enabled, even before a name has
            // been picked. When the setting is off, the form keeps free key and value entry.
            if (configuration.TagNames)
            {
                model.TagNames = await _configurationService.GetTagNames();
                
                if (tagNameId != null)
                {
                    model.SelectedTag = tagNameId;

                    var selectedTagName = await _configurationService.GetTagName((int) tagNameId);
                    if (selectedTagName != null)
                    {
                        model.NewKey = selectedTagName.Name;
                        
                        // A tag name with fixed values limits the value to the stored list.
                        // Otherwise the value is free text under the fixed key.
                        if (selectedTagName.FixedValues)
                        {
                            // get possible values
                            model.FreeText = false;
                            model.TagValues = await _configurationService.GetTagValues((int) tagNameId);
                        }
                        else
                        {
                            model.FreeText = true;
                        }
                    }
                }
                model.FixedTags = true;
            }

            return PartialView(model);
        }

        [HttpPost]
        public async Task<IActionResult> DeleteTag(int workspaceId, string tagName)
        {
            try
            {
                // Deletes the tag in AWS first. The portal copy is removed only after AWS returns
                // 200, so a failed AWS call leaves both copies in place.
                var workspace = _workspaceService.GetWorkspace(workspaceId);
                var delete = await _amazonWorkspaceService.DeleteTag(workspace.Account, workspace.Region, workspace.WorkSpId, tagName);
                if (delete.HttpStatusCode == HttpStatusCode.OK)
                {
                    AddAudit("Delete Amazon Tag", workspace.WorkSpId, workspace.Username);
                    await _workspaceService.DeleteTag(workspaceId, tagName);
                    AddAudit("Delete Portal Tag", workspace.WorkSpId, workspace.Username);
                    return Json(new { Valid = true });
                }
                return Json(new { Valid = false, Error = $"Bad response when creating tag: {delete.HttpStatusCode}" });

            }
            catch (Exception ex)
            {
                return Json(new { Valid = false, Error = "Exception when creating tag: " + ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> SaveTag(ManageTagsViewModel model)
        {
            try
            {
                // A selected configured tag name replaces any key typed in the form. GetTagName
                // returning null would throw, and that exception is reported in the JSON error.
                if (model.SelectedTag != null)
                {
                    // override friendly name with actual key on fixed tag selection
                    var tagName = await _configurationService.GetTagName((int) model.SelectedTag);
                    model.NewKey = tagName.Name;
                }
                var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
                var tag = new Tag()
                {
                    Key = model.NewKey,
                    Value = model.NewValue
                };
                
                // Two placeholder values are expanded to today's date on the server. "{{date}}"
                // uses the server culture's short date format, and "{{DD-MMM-YYYY}}" gives a
                // two-digit day, an abbreviated month name and a four-digit year. Any other value
                // is stored as typed.
                if (model.NewValue == "{{date}}")
                {
                    tag.Value = DateTime.Today.ToShortDateString();
                }

                if (model.NewValue == "{{DD-MMM-YYYY}}")
                {
                    tag.Value = DateTime.Today.ToString("dd-MMM-yyyy");
                }
                
                // The tag is created in AWS first, then mirrored into the portal database with the
                // expanded value only after a 200 response.
                var create = await _amazonWorkspaceService.CreateTag(ws.Account, ws.Region, ws.WorkSpId, tag);
                if (create.HttpStatusCode == HttpStatusCode.OK)
                {
                    AddAudit("Add Amazon Tag", ws.WorkSpId, ws.Username);
                    var portalTag = new PortalTag()
                    {
                        DirectoryWorkspaceId = model.DirectoryWorkspaceId,
                        TagName = tag.Key,
                        TagValue = tag.Value
                    };
                    await _workspaceService.CreateTag(portalTag);
                    AddAudit("Add Portal Tag", ws.WorkSpId, ws.Username);
                    return Json(new { Valid = true });

                }
                return Json(new { Valid = false, Error = $"Bad response when creating tag: {create.HttpStatusCode}" });

            }
            catch (Exception ex)
            {
                return Json(new { Valid = false, Error = "Exception when creating tag: " + ex.Message });
            }
        }
        
        /// <summary>
        /// Runs one power or recovery action on a workspace identified by its AWS WorkSpace id. The
        /// service returns a status string, and "OK" means success.
        /// </summary>
        public async Task<IActionResult> ModifyWorkspace(ModifyWorkspaceViewModel model)
        {
            var ws = _workspaceService.GetWorkspaceByWorkSpId(model.Id);
            var status = "Bad Request";
            // The same policies that the user view offers each action under.
            var actionPolicies = new Dictionary<string, string>
            {
                { "STOP", "Permissions.WorkSpace.StopStart" }, { "START", "Permissions.WorkSpace.StopStart" },
                { "REBOOT", "Permissions.WorkSpace.Restart" }, { "RESTORE", "Permissions.WorkSpace.Restore" },
                { "REBUILD", "Permissions.WorkSpace.Rebuild" }
            };
            // Actions listed in the map must pass their policy first. BOOTMOVE and any unlisted or
            // null action skip this check. A null action is looked up as an empty string so
            // TryGetValue does not throw.
            if (actionPolicies.TryGetValue(model.Action ?? "", out var policy) && !await UserHasPolicyAsync(policy))
            {
                return Json(new { valid = false, error = "Not permitted to run this action" });
            }
            try
            {
                // An action with no case leaves status as "Bad Request", which is then returned as
                // the error text. All service calls receive the portal's DirectoryWorkspaceId
                // rather than the AWS id.
                switch (model.Action)
                {
                    case "STOP":
                        status = await _amazonWorkspaceService.StopWorkspace(ws.DirectoryWorkspaceId);
                        break;
                    case "START":
                        status = await _amazonWorkspaceService.StartWorkspace(ws.DirectoryWorkspaceId, User.Identity.Name);
                        break;
                    case "REBOOT":
                        status = await _amazonWorkspaceService.RebootWorkspace(ws.DirectoryWorkspaceId);
                        break;
                    case "RESTORE":
                        status = await _amazonWorkspaceService.RestoreWorkspace(ws.DirectoryWorkspaceId);
                        break;
                    case "REBUILD":
                        status = await _amazonWorkspaceService.RebuildWorkspace(ws.DirectoryWorkspaceId);
                        break;
                    case "BOOTMOVE":
                        status = await _amazonWorkspaceService.BootMoveWorkspace(ws.DirectoryWorkspaceId, model.SamAccount);
                        break;
                }
            }
            catch (Exception exception)
            {
                return Json (new { valid = false, error = exception.Message });
            }
            
            // Any status text other than "OK" is passed back unchanged as the error.
            if (status == "OK")
            {
                return Json(new { valid = true });
            }
            return Json(new { valid = false, error = status });
        }

        
        /// <summary>
        /// Returns a two-line .rdp file that connects automatically to the sanitized host.
        /// </summary>
        public IActionResult Rdp(string id)
        {
            MemoryStream ms = new MemoryStream();
            StreamWriter writer = new StreamWriter(ms);
            writer.WriteLine("auto connect:i:1");
            writer.WriteLine("full address:s:" + SanitizeHostName(id));
            writer.Flush();
            writer.Close();
            
            return File(ms.ToArray(), "text/plain", "workspace.rdp");
        }
        
        /// <summary>
        /// Returns a one-line batch file that offers Remote Assistance to the sanitized computer
        /// name.
        /// </summary>
        public IActionResult MSRA(string computername)
        {
            MemoryStream ms = new MemoryStream();
            TextWriter writer = new StreamWriter(ms);
            writer.WriteLine(@"C:\Windows\System32\msra.exe /offerRA " + SanitizeHostName(computername));
            writer.Flush();
            writer.Close();
            return File(ms.ToArray(), "text/plain", "MSRA.bat");
        }

        /// <summary>
        /// Keeps only letters, digits, '.', '-', '_' and ':', and drops every other character
        /// instead of rejecting the value. For example, "ws-01.corp &amp; x" becomes "ws-01.corpx".
        /// Null stays null, and an input with no allowed characters becomes an empty string.
        /// </summary>
        private static string SanitizeHostName(string value)
        {
            if (value == null)
            {
                return null;
            }
            return new string(value.Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' || c == ':').ToArray());
        }
        
        /// <summary>
        /// Shows the scheduling dialog. The stricter Terminate policy is required only when the
        /// form is posted.
        /// </summary>
        public async Task<IActionResult> ScheduleWorkspaceTermination(int id)
        {
            var ws = _workspaceService.GetWorkspace(id);
            var model = new ScheduleWorkspaceTerminationViewModel
                { DirectoryWorkspaceId = id, WorkSpaceId = ws.WorkSpId};
            return PartialView( model);
        }

        [HttpPost]
        [Authorize(Policy = "Permissions.WorkSpace.Terminate")]
        public async Task<IActionResult> ScheduleWorkspaceTermination(ScheduleWorkspaceTerminationViewModel model)
        {
            var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
            if (ws == null)
            {
                return Json(new { Valid = false, Error = "WorkSpace not found" });
            }
            if (ModelState.IsValid)
            {

                // Termination is not run here. A portal task is queued for the chosen date, marked
                // to delete the computer object as well, and carries the identifiers that are
                // needed to act on it later. The cast requires TerminationDate to have a value.
                var task = new PortalTask()
                {
                    Account = ws.Account,
                    ActionDateTime = (DateTime) model.TerminationDate,
                    DeleteComputerObject = true,
                    UpdateTime = DateTime.Now,
                    originalcomputername = ws.ComputerName,
                    DirectoryId = ws.DirectoryId,
                    Initiator = User.Identity.Name,
                    message = "Termination Scheduled",
                    Step = 601,
                    workspaceid = ws.WorkSpId,
                    WorkSpaceDirectoryId = ws.DirectoryWorkspaceId,
                    UserName = ws.Username
                };

                await _taskService.Add(task);
                AddAudit("Termination Scheduled", model.WorkSpaceId, User.Identity.Name);
                return Json(new { Valid = true });
            }

            return Json(new { Valid = false, Error = "Invalid data" });

        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "Permissions.WorkSpace.Terminate")]
        public async Task<IActionResult> TerminateWorkspace(int id)
        {
            var username = User.Identity.Name;
            // Terminates immediately through the AWS service using the portal id, then returns to
            // the list rather than to the deleted workspace's details.
            await _amazonWorkspaceService.TerminateWorkspace(id, username);
            // Move to workspaces index after terminating
            return RedirectToAction("Index");
        }

        [HttpGet]
        [Authorize(Policy = "Permissions.WorkSpace.View")]
        public async Task<IActionResult> ViewWorkspaceDetailsByName(string id)
        {
            // Resolves an AWS WorkSpace id to the portal's DirectoryWorkspaceId and then renders
            // the same details view.
            var workspace = _workspaceService.GetWorkspaceByWorkSpId(id);
            var result = await ViewWorkspaceDetails(workspace.DirectoryWorkspaceId);
            return result;
        }
            
        [HttpGet]
        [Authorize(Policy = "Permissions.WorkSpace.View")]
        public async Task<IActionResult> ViewWorkspaceDetails(int id)
        {
            // update data from AWS
            await _amazonWorkspaceService.UpdateWorkspace(id);
            
            var workspace = _workspaceService.GetWorkspace(id);
            if (workspace == null)
            {
                return PartialView("NoWorkSpace");
            }
            var client = await _amazonWorkspaceService.GetWorkSpaceClient(workspace.Account, workspace.Region);
            var workspaceTagsResponse = await _amazonWorkspaceService.GetWorkSpaceTags(workspace.WorkSpId, workspace.Region, client, workspace.Account);
            var configuration = await _configurationService.GetConfiguration();
            var model = new ViewWorkspaceDetailsViewModel
            {
                ThisWorkspace = workspace,
                Tags = workspaceTagsResponse,
                LatencyImage = await _amazonCloudWatchService.WorkSpaceLatency(workspace.Account, workspace.Region, workspace.WorkSpId),
                LaunchTimeImage = await _amazonCloudWatchService.WorkSpaceLaunchTime(workspace.Account, workspace.Region, workspace.WorkSpId),
                ConnectionEvents = await _amazonCloudWatchService.LoginMetrics(workspace.Account, workspace.Region, workspace.WorkSpId),
                WorkspaceTasks = await _taskService.Get(id),
                Rdp = configuration.RDP,
                DameWare = configuration.DameWare,
                MSRA = configuration.MSRA
            };
            // A linked secondary workspace is shown alongside this one. It is looked up by its AWS
            // id.
            if (!string.IsNullOrEmpty(workspace.SecondaryWorkSpId))
            {
                var secondaryWorkspace = _workspaceService.GetWorkspaceByWorkSpId(workspace.SecondaryWorkSpId);
                model.RelatedWorkspace = secondaryWorkspace;
            }


            var customSettings = await _configurationService.GetCustomSettings();
            // The AWS account settings supply the CloudWatch log group and the ADIntegrated flag
            // used further down.
            var awsAccount = _configurationService.GetAwsAccount(workspace.Account);

            // Extract connection information
            try
            {
                // Log failures are logged and ignored, so the page still renders without
                // connection details.
                var logStreamEvents = await _amazonCloudWatchService.GetWorkspaceLogEvents(workspace.WorkSpId, workspace.Account, workspace.Region, awsAccount.LogGroup);
                if (logStreamEvents.Any())
                {
                    // The newest event by loginTime supplies the client device, platform, version,
                    // IP address and last login, converted to server local time.
                    var connectionDetails = logStreamEvents.OrderByDescending(x => x.detail.loginTime)
                        .FirstOrDefault()
                        ?.detail;

                    model.UserDevice = connectionDetails.workspacesClientProductName;
                    model.Platform = connectionDetails.clientPlatform;
                    model.ClientVersion = connectionDetails.clientVersion;
                    model.ClientIp = connectionDetails.clientIpAddress;

                    model.LastLogin = connectionDetails.loginTime.ToLocalTime();
                    model.LoginEvents = logStreamEvents;
                }
            }
            catch (Exception ex)
            {
                _loggingService.CreateLog("Error fetching cloudwatch logs: " + ex.Message, nameof(WorkspacesController),
                    nameof(ViewWorkspaceDetails), LoggingSeverity.Error, ex, LogSource.Default);
            }

            // WAI guage information
            if (!string.IsNullOrEmpty(workspace.OsVersion))
            {
                var guageStart = DateTime.Now.AddDays(-7);
                model.Activity = await _workspaceService.GetWorkspaceActivity(workspace.ComputerName, guageStart);
                if (model.Activity.Any())
                {
                    model.LastLogin = model.Activity.FirstOrDefault().ActivityTime;
                }
            }

            // The directory lookup runs only when forest support is on and the account is
            // AD-integrated. Every other case shows the stored username.
            if (configuration.Forest && awsAccount.ADIntegrated)
            {
                // create directory entry for user container
                var domainAccount = await _configurationService.GetDirectoryAccountByDirectoryId(workspace.DirectoryId);
                var attributeName = "samaccountname";

                // The search path, service account and decrypted password come from the directory
                // account configured for this workspace's directory.
                var searchDomain = await GetLDAP(domainAccount.Domain);
                var entry = new DirectoryEntry(searchDomain, domainAccount.Account,
                    domainAccount.PasswordDecrypted);

                var search = new DirectorySearcher(entry);
                // Strips any domain prefix before searching. "CORP\jdoe" becomes "jdoe", and a
                // name with no backslash is used whole because LastIndexOf returns -1.
                var username = workspace.Username.Substring(workspace.Username.LastIndexOf("\\") + 1);
                // The username is escaped before it goes into the filter, so characters like '*'
                // or ')' match literally and do not change the query.
                search.Filter = string.Format("(&(objectcategory=user)({0}={1}))", attributeName, EscapeLdapFilterValue(username));
                var userEntry = search.FindOne();
                // When no matching user exists, State is marked "ORPHANED" for this request only.
                // It is not saved here.
                if (userEntry == null && awsAccount.ADIntegrated)
                {
                    workspace.State = "ORPHANED"; //AWS says it's available, but the user account does not exist
                    model.DisplayName = "Account Not Found";
                }
                else if (userEntry == null && !awsAccount.ADIntegrated)
                {
                    workspace.State = "NOAD";
                    model.DisplayName = "Account Not Found";
                }
                else
                {
                    // AD Row Exists - determine display details for view

                    if (!string.IsNullOrEmpty(workspace.GivenName) && !string.IsNullOrEmpty(workspace.Surname))
                    {
                        if(customSettings.DisplayRealName && !customSettings.DisplayUsername)
                        {
                            model.DisplayName = workspace.GivenName + " " + workspace.Surname;
                        }
                        else if(!customSettings.DisplayRealName && customSettings.DisplayUsername)
                        {
                            model.DisplayName = workspace.Username;
                        }
                        else if(!customSettings.DisplayRealName && !customSettings.DisplayUsername)
                        {
                            model.DisplayName = workspace.GivenName + " " + workspace.Surname;
                        }
                        else
                        {
                            model.DisplayName = workspace.GivenName + " " + workspace.Surname + " (" + workspace.Username + ")";
                        }
                    }
                    else
                    {
                        model.DisplayName = workspace.Username;
                    }

                }
            }
            else
            {
                model.DisplayName = workspace.Username;
            }
            
            // Stats from the last 7 days feed three things: the raw series, the per-day
            // aggregation and the free-space figures.
            var seven_days_data = await _workspaceService.WorkspaceStats(workspace.ComputerName, -7);
            model.Stats = seven_days_data;

            model.AggStats = AggregateStatData(seven_days_data, 7);

            var workspaceStats = seven_days_data.LastOrDefault();
            if (workspaceStats != null)
            {
                // Free space is shown as a percentage of total space, rounded to 2 places, and
                // uses the last stats entry. For example, 20 available out of 80 total gives
                // 25.00.
                model.FreeC =
                    Math.Round((decimal) new decimal(100) / (decimal) workspaceStats.RootTotal * workspaceStats.RootAvailable, 2);
                model.FreeD =
                    Math.Round((decimal) new decimal(100) / (decimal) workspaceStats.UserTotal * workspaceStats.UserAvailable, 2);
            }

            return PartialView("ViewWorkspaceDetails", model);
        }

        /// <summary>
        /// Escapes the five characters that have special meaning in an LDAP filter value as a
        /// backslash plus two hex digits, and copies every other character. For example, "a*b"
        /// becomes "a\2ab". Each input character is handled once, so the backslashes added here are
        /// never escaped again.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            var builder = new StringBuilder();
            foreach (var character in value)
            {
                switch (character)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(character);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reduces raw samples to a per-day chart series. For each day it keeps the lowest and the
        /// highest samples by CPU, and separately by memory.
        /// </summary>
        private List<AggregatedUtilisationData> AggregateStatData(List<Stat> dataPoints, int threshold)
        {
            var data = new List<AggregatedUtilisationData>();
            // group by day
            var groupByDate = dataPoints.GroupBy(d => d.Updatetime.Date);
            // With at most 20 points per extreme, one day yields up to 80 entries (20 min and 20
            // max for CPU, and the same for memory). A day with only 5 samples yields 20 entries.
            // On such a day the same sample appears as both min and max.
            var take = 20; // number of points to take per day

            foreach (var date in groupByDate)
            {
                var takeThis = take;
                if (date.Count() < take)
                {
                    takeThis = date.Count();
                }
                var minCPUDataPoints = date.OrderBy(x => x.ProcessorInUse).ToList();
                var maxCPUDataPoints = date.OrderByDescending(x => x.ProcessorInUse).ToList();
                
                
                for (var x = 0; x < takeThis; x++)
                {
                    data.Add(new AggregatedUtilisationData()
                    {
                        Date = date.Key,
                        Timestamp = minCPUDataPoints[x].Updatetime,
                        Utilization = minCPUDataPoints[x].ProcessorInUse,
                        Type = "CPU",
                        Extremum = "Min"
                    });
                    data.Add(new AggregatedUtilisationData()
                    {
                        Date = date.Key,
                        Timestamp = maxCPUDataPoints[x].Updatetime,
                        Utilization = maxCPUDataPoints[x].ProcessorInUse,
                        Type = "CPU",
                        Extremum = "Max"
                    });
                }

                var minMemDataPoints = date.OrderBy(x => x.MemoryInUse).ToList();
                var maxMemDataPoints = date.OrderByDescending(x => x.MemoryInUse).ToList();
                
                
                for (var x = 0; x < takeThis; x++)
                {
                    data.Add(new AggregatedUtilisationData()
                    {
                        Date = date.Key,
                        Timestamp = minMemDataPoints[x].Updatetime,
                        Utilization = (int)minMemDataPoints[x].MemoryInUse,
                        Type = "Memory",
                        Extremum = "Min"
                    });
                    data.Add(new AggregatedUtilisationData()
                    {
                        Date = date.Key,
                        Timestamp = maxMemDataPoints[x].Updatetime,
                        Utilization = (int)maxMemDataPoints[x].MemoryInUse,
                        Type = "Memory",
                        Extremum = "Max"
                    });
                }
                
                

            }


            // Entries from all days and both metrics are merged into one list ordered by sample
            // time.
            return data.OrderBy(a => a.Timestamp).ToList();
            
        }
        
        /// <summary>
        /// Looks up the city and coordinates for an IP address from a public JSON geolocation
        /// endpoint and renders them. The client is created per call and disposed when the lookup
        /// ends.
        /// </summary>
        public async Task<IActionResult> GetIpLocation(string ip)
        {
            var url = "http://ip-api.com/json/" + ip;
            
            using (HttpClient client = new())
            {
                var response = await client.GetStringAsync(url);
                var resultObject = JsonConvert.DeserializeObject<Models.Dto.ipapi>(response);
                var city = new Models.Dto.City
                {
                    Title = resultObject.city,
                    Latitude = resultObject.lat,
                    Longitude = resultObject.lon
                };
                return PartialView(city);
            }
        }
        
        #region Bulk Process
        /// <summary>
        /// Builds the bulk-action dialog for the posted workspace ids. The action ids offered here
        /// must match the ids BulkProcess maps to work.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ProcessSelected([FromBody] List<int> workspaceIds)
        {
            var model = new ProcessSelectedViewModel
            {
                ComputeType = new List<Compute>()
                {
                    Compute.VALUE_TYPE, Compute.STANDARD, Compute.PERFORMANCE, Compute.POWER, Compute.GRAPHICS,
                    Compute.POWERPRO, Compute.GRAPHICSPRO
                }
            };
            // A null selection offers only the placeholder action -1, which BulkProcess rejects.
            if (workspaceIds == null)
            {
                model.Actions = new List<Actions>() {new Actions() {Id = -1, Name = "No Selections Made"}};
                model.BulkCount = 0;
                model.WorkSpacesToProcess = new List<int>();
                return PartialView(model);
            }

            // The SuperAdmin role is shown all twelve actions without policy checks. BulkProcess
            // still checks each action's policy when it runs.
            if (User.IsInRole("SuperAdmin"))
            {
                model.Actions = new List<Actions>()
                {
                    new Actions() {Id = 0, Name = "STOP"},
                    new Actions() {Id = 1, Name = "START"},
                    new Actions() {Id = 2, Name = "Change to AUTOSTOP"},
                    new Actions() {Id = 3, Name = "Change to ALWAYSON"},
                    new Actions() {Id = 4, Name = "REBOOT"},
                    new Actions() {Id = 5, Name = "REBUILD"},
                    new Actions() {Id = 6, Name = "RESTORE"},
                    new Actions() {Id = 7, Name = "TERMINATE"},
                    new Actions() {Id = 8, Name = "MIGRATE"},
                    new Actions() {Id = 9, Name = "Change Compute Type"},
                    new Actions() {Id = 10, Name = "Change Protocol"},
                    new Actions() {Id = 11, Name = "Schedule Termination"}
                };
            }
            else
            {
                model.Actions = new List<Actions>();

                if (await UserHasPolicyAsync("Permissions.WorkSpace.StopStart"))
                {
                    model.Actions.Add(new Actions() {Id = 0, Name = "STOP"});
                    model.Actions.Add(new Actions() {Id = 1, Name = "START"});
                }

                if (await UserHasPolicyAsync("Permissions.WorkSpace.ChangeMode"))
                {
                    model.Actions.Add(new Actions() {Id = 2, Name = "Change to AUTOSTOP"});
                    model.Actions.Add(new Actions() {Id = 3, Name = "Change to ALWAYSON"});
                }

                if (await UserHasPolicyAsync("Permissions.WorkSpace.Restart"))
                {
                    model.Actions.Add(new Actions() {Id = 4, Name = "REBOOT"});
                }

                if (await UserHasPolicyAsync("Permissions.WorkSpace.Rebuild"))
                {
                    model.Actions.Add(new Actions() {Id = 5, Name = "REBUILD"});
                }

                if (await UserHasPolicyAsync("Permissions.WorkSpace.Restore"))
                {
                    model.Actions.Add(new Actions() {Id = 6, Name = "RESTORE"});
                }

                if (await UserHasPolicyAsync("Permissions.WorkSpace.Terminate"))
                {
                    model.Actions.Add(new Actions() {Id = 7, Name = "TERMINATE"});
                }

                if (await UserHasPolicyAsync("Permissions.WorkSpace.Migrate"))
                {
                    model.Actions.Add(new Actions() {Id = 8, Name = "MIGRATE"});
                }

                if (await UserHasPolicyAsync("Permissions.WorkSpace.ChangeType"))
                {
                    model.Actions.Add(new Actions() {Id = 9, Name = "Change Compute Type"});
                    model.Actions.Add(new Actions() {Id = 10, Name = "Change Protocol"});
                }

                if (await UserHasPolicyAsync("Permissions.WorkSpace.Terminate"))
                {
                    model.Actions.Add(new Actions() {Id = 11, Name = "Schedule Termination"});
                }
            }
            
            // Bundles from all accounts are offered as distinct ids in bundle-name order. Whether
            // a bundle suits every selected workspace is checked only when the migration runs.
            var bundles = await _resourcesService.GetBundles();
            model.BulkCount = workspaceIds.Count;
            model.WorkSpacesToProcess = workspaceIds;
            model.Bundles = bundles.OrderBy(x => x.Name).Select(x => x.BundleId).Distinct().ToList();

            return PartialView(model);
        }

        [HttpPost]
        public async Task<IActionResult> BulkProcess(ProcessSelectedViewModel model)
        {
            var username = User.Identity.Name;
            // The checks run in order: a selection exists, the model is valid, the exact text
            // "CONFIRM" was typed, and the user has the action's policy.
            if (model.SelectedAction == -1 || model.WorkSpacesToProcess == null)
            {
                return Json(new { Valid = false, Errors = "No WorkSpaces Selected to Process" });
            }

            if (!ModelState.IsValid)
            {
                return Json(new { Valid = false, Errors = ModelStateErrors() });
            }
            
            if (model.ConfirmString != "CONFIRM")
            {
                return Json(new { Valid = false, Errors = "Confirmation not correct" });
            }

            // The same policies that ProcessSelected offers each action under.
            var actionPolicies = new Dictionary<int, string>
            {
                { 0, "Permissions.WorkSpace.StopStart" }, { 1, "Permissions.WorkSpace.StopStart" },
                { 2, "Permissions.WorkSpace.ChangeMode" }, { 3, "Permissions.WorkSpace.ChangeMode" },
                { 4, "Permissions.WorkSpace.Restart" }, { 5, "Permissions.WorkSpace.Rebuild" },
                { 6, "Permissions.WorkSpace.Restore" }, { 7, "Permissions.WorkSpace.Terminate" },
                { 8, "Permissions.WorkSpace.Migrate" }, { 9, "Permissions.WorkSpace.ChangeType" },
                { 10, "Permissions.WorkSpace.ChangeType" }, { 11, "Permissions.WorkSpace.Terminate" }
            };
            if (actionPolicies.TryGetValue(model.SelectedAction, out var policy) && !await UserHasPolicyAsync(policy))
            {
                return Json(new { Valid = false, Errors = "Not permitted to run this action" });
            }

            // Actions 0 to 7, 9 and 10 run one workspace at a time through this map. Migration (8)
            // and scheduled termination (11) need extra input and are handled separately below.
            var actionMap = new Dictionary<int, Func<int, Task>>
            {
                { 0, async (ws) => { await _amazonWorkspaceService.StopWorkspace(ws); } },
                { 1, async (ws) => { await _amazonWorkspaceService.StartWorkspace(ws); } },
                { 2, async (ws) => { await _amazonWorkspaceService.AutoStop(ws, username); } },
                { 3, async (ws) => { await _amazonWorkspaceService.AlwaysOn(ws, username); } },
                { 4, async (ws) => { await _amazonWorkspaceService.RebootWorkspace(ws); } },
                { 5, async (ws) => { await _amazonWorkspaceService.RebuildWorkspace(ws); } },
                { 6, async (ws) => { await _amazonWorkspaceService.RestoreWorkspace(ws); } },
                { 7, async (ws) => { await _amazonWorkspaceService.TerminateWorkspace(ws, username); } },
                { 9, async (ws) => { await _amazonWorkspaceService.ChangeWorkSpaceType(ws, model.Type, username); } },
                { 10, async (ws) => { await _amazonWorkspaceService.ChangeWorkSpaceProtocol(ws, username); } }
                
            };

            try
            {
                if (actionMap.ContainsKey(model.SelectedAction))
                {
                    // Workspaces are processed in the order they were posted. The first failure is
                    // logged and ends the request with Valid = false, so earlier workspaces stay
                    // changed and later ones are not attempted.
                    foreach (var wsId in model.WorkSpacesToProcess)
                    {
                        try
                        {
                            await (actionMap[model.SelectedAction].Invoke(wsId));
                        }
                        catch (Exception ex)
                        {
                            var workspace = _workspaceService.GetWorkspace(wsId);
                            _loggingService.CreateLog(
                                $"Error during bulk process WorkSpace ({workspace.WorkSpId}): {ex.Message}", nameof(WorkspacesController), nameof(BulkProcess), LoggingSeverity.Error,
                                ex, LogSource.Default);
                            return Json(new { Valid = false });
                        }
                    }
                }
                else if (model.SelectedAction == 8)
                {
                    // Migration first checks that the chosen bundle is valid for the whole
                    // selection. Nothing is migrated unless every selected workspace qualifies.
                    var valid = await _amazonWorkspaceService.CheckBundleMigrationValid(model.WorkSpacesToProcess, model.NewBundle);

                    if (!valid)
                    {
                        ModelState.AddModelError("", "The bundle selected is not common across all WorkSpaces selected.");
                        return Json(new { Valid = false, Errors = ModelStateErrors() });
                    }
                    
                    foreach (var wsId in model.WorkSpacesToProcess)
                    {
                        await _amazonWorkspaceService.MigrateWorkspace(wsId, model.NewBundle, username);
                    }
                }
                else if (model.SelectedAction == 11)
                {
                    // Scheduled termination needs a date. Each workspace then gets its own
                    // scheduled task through the service.
                    if (model.TerminationDate == null)
                    {
                        ModelState.AddModelError("", "No Date Specified");
                        return Json(new { Valid = false, Errors = ModelStateErrors() });
                    }

                    foreach (var wsId in model.WorkSpacesToProcess)
                    {
                        await _amazonWorkspaceService.ScheduleTerminate(wsId, username, (DateTime)model.TerminationDate);
                    }
                }

                // An action id with no branch, such as 12, does no work and ends here with Valid =
                // true.
                if (ModelState.ErrorCount > 0)
                {
                    return Json(new { Valid = false });
                }
                return Json(new { Valid = true });
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return Json(new { Valid = false, Errors = ModelStateErrors() });
            }
        }
        #endregion
        
        /// <summary>
        /// Checks a named policy against the current request's user at run time. This is used where
        /// the required policy depends on the chosen action and so cannot be fixed by an attribute.
        /// </summary>
        public async Task<bool> UserHasPolicyAsync(string policyName)
        {
            var user = _httpContextAccessor.HttpContext.User;
            var result = await _authorizationService.AuthorizeAsync(user, policyName);
            return result.Succeeded;
        }
    }
    
    
    
}
