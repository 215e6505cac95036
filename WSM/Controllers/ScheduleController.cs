/*
 * Schedules WorkSpace rebuilds and starts through the workspaces service, and shows how many are
 * queued by reading Hangfire's scheduled jobs. The GET actions count scheduled jobs by method name
 * and load bundles for the forms. The POST actions pass the form values on and redirect to a
 * confirmation page. RemovedScheduleRebuild deletes queued rebuild jobs directly from Hangfire
 * storage and audits the removal.
 */
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Services;
using WSM.ViewModels.Schedule;

namespace WSM.Controllers;

/// <summary>
/// Provides controller services for Schedule
/// </summary>
public class ScheduleController : WsmController
{
    /// <summary>
    /// Shared resources service
    /// </summary>
    private IResourcesService _resourcesService;

    /// <summary>
    /// Shared Workspaces service
    /// </summary>
    private IWorkspacesService _workspacesService;

    /// <summary>
    /// Controller constructor which sets services
    /// </summary>
    /// <param name="serviceBundle"></param>
    /// <param name="resourcesService"></param>
    public ScheduleController(IServiceBundle serviceBundle, IResourcesService resourcesService) : base(serviceBundle)
    {
        _workspacesService = serviceBundle.WorkspacesService;
        _resourcesService = resourcesService;
    }

    [HttpGet]
    public async Task<IActionResult> Rebuild()
    {
        //Using Hangfire Job Storage
        var schedulerJobs = JobStorage.Current.GetMonitoringApi()?.ScheduledJobs(0, 2000);

        // The count looks only at the first 2000 scheduled jobs, matched by the method name
        // ScheduleRebuildWorkspace. A null monitoring API gives a count of 0.
        ScheduleRebuildViewModel viewModel = new()
        {
            NumStarts = schedulerJobs?.Where(x => x.Value.Job.Method.Name == "ScheduleRebuildWorkspace").Count() ?? 0,
            Bundles = await _resourcesService.GetBundles(),
        };

        return View(viewModel);
    }

    [HttpPost]
    public async Task<IActionResult> Rebuild(ScheduleRebuildViewModel model)
    {
        // RebuildTime is passed only when SpecifiedTime is set; otherwise null is sent.
        await _workspacesService.ScheduleRebuilds(model.OverRideNoRebuild, model.BundleName,
            model.SpecifiedTime ? model.RebuildTime : null);
        return RedirectToAction("RebuildQueued");
    }

    public async Task<IActionResult> RebuildQueued() => View();

    [HttpGet]
    public async Task<IActionResult> Start()
    {
        //Using Hangfire Job Storage
        var schedulerJobs = JobStorage.Current.GetMonitoringApi()?.ScheduledJobs(0, 2000);
        // Rounds down to the current half hour, moves to the next one, and skips one more if that
        // is under 15 minutes away. At 10:47 the next block, 11:00, is only 13 minutes off, so the
        // default becomes 11:30. At 10:40 it stays 11:00. Times are local.
        var now = DateTime.Now;
        //Get the next 30-minute block
        var next30MinBlock = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute / 30 * 30, 0, 0);
        next30MinBlock = next30MinBlock.AddMinutes(30);
        if((next30MinBlock - now).TotalMinutes < 15)
            next30MinBlock = next30MinBlock.AddMinutes(30);

        ScheduleStartViewModel viewModel = new()
        {
            NumStarts = schedulerJobs?.Where(x => x.Value.Job.Method.Name == "StartWorkspace").Count() ?? 0,
            Bundles = await _resourcesService.GetBundles(),
            StartDate = next30MinBlock
        };

        return View(viewModel);
    }

    [HttpPost]
    public async Task<IActionResult> Start(ScheduleStartViewModel model)
    {
        await _workspacesService.ScheduleStart(model.StartAll, model.BundleName, model.StartDate);
        return RedirectToAction("StartQueued");
    }

    public async Task<IActionResult> StartQueued() => View();

    /// <summary>
    /// Removes all scheduled rebuild jobs
    /// </summary>
    public IActionResult RemovedScheduleRebuild()
    {
        //Using Hangfire Job Storage
        var schedulerJobs = JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, 2000);

        // Only jobs whose method is ScheduleRebuildWorkspace are removed, and scheduled starts are
        // left alone.
        var mySchedulerJobs = schedulerJobs.Where(x => x.Value.Job.Method.Name == "ScheduleRebuildWorkspace").ToList();

        try
        {
            // If a delete throws, jobs deleted before it stay deleted, and the redirect skips the
            // audit entry.
            foreach (var job in mySchedulerJobs) BackgroundJob.Delete(job.Key);
        }
        catch
        {
            return RedirectToAction("Rebuild");
        }

        // The audit is written only after every matched job has been deleted.
        AddAudit("Remove Scheduled Task", "Rebuild Bundle", User.Identity?.Name!);

        return RedirectToAction("Rebuild");
    }
}
