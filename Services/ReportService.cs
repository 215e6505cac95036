/*
 * Builds report data from the workspace database: a bundle and image mapping per workspace, audit
 * logs for a date range, activity users and their activity, and lists of workspaces compared
 * against thresholds read from the first PortalConfiguration row. It also records workspace
 * creation and deletion in WorkspaceProvisionLogs, adding at most one row per workspace, user and
 * kind. Each method opens its own short-lived context from the factory, so calls share no state.
 */
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Models.Dto;
using Models;
using Utilities;

namespace Services
{
  public class ReportService
  {
    private IDbContextFactory<WsmContext> _contextFactory;

    public ReportService(IDbContextFactory<WsmContext> contextFactory)
    {
      _contextFactory = contextFactory;
    }

    public List<BundleImage> GetBundleImageData()
    {
      var bundleImageData = new List<BundleImage>();
      using (var db = _contextFactory.CreateDbContext())
      {
        // Materialised first so the loop below can set Image on each object; a workspace with no
        // matching bundle keeps a null Image.
        var workspaces = db.DirectoryWorkspaces.Select(x => new BundleImage
        {
          WorkSpace = x.WorkSpId,
          Account = x.Account,
          Bundle = x.BundleId,
          Directory = x.DirectoryId,
          Region = x.Region
        }).ToList();

        foreach (var workSpace in workspaces)
        {
          // Runs one query per workspace and uses the first bundle with the same id and region
          // that carries an image id.
          var bundle = db.Bundles.FirstOrDefault(x => x.BundleId == workSpace.Bundle && x.Region == workSpace.Region && x.ImageId != null);
          if (bundle != null)
          {
            // Prefers the image's name and falls back to the raw image id when no named image row
            // exists.
            var image = db.Images.FirstOrDefault(x => x.ImageId == bundle.ImageId && x.Name != null);
            if (image != null)
            {
              workSpace.Image = image.Name;
            }
            else
            {
              workSpace.Image = bundle.ImageId;
            }
          }
        }

        // Sorted in memory by region, then bundle, then image.
        bundleImageData = workspaces.OrderBy(x => x.Region).ThenBy(x => x.Bundle).ThenBy(x => x.Image).ToList();
      }
      return bundleImageData;
    }

    public List<WsmLog> GetAuditLogData(DateTime fromDate, DateTime toDate)
    {
      using (var db = _contextFactory.CreateDbContext())
      {
        // Both date bounds are inclusive, and only Info rows are returned, matching the audit
        // filter used by LoggingService, newest first.
        return db.WsmLogs.Where(x => x.LogDateTime >= fromDate && x.LogDateTime <= toDate && x.Severity == LoggingSeverity.Info).OrderByDescending(x => x.LogDateTime).ToList();
      }
    }

    public List<string> GetActivityUsers()
    {
      using (var db = _contextFactory.CreateDbContext())
      {
        // Each username appears once, in ascending order.
        return db.Activities.Select(x => x.Username).Distinct().OrderBy(x => x).ToList();
      }
    }

    public List<UnderperformingDetail> GetUnderperforming()
    {
      using (var db = _contextFactory.CreateDbContext())
      {
        var underperformSettings = db.PortalConfiguration.FirstOrDefault();
        var hpu = underperformSettings.HPU;
        var hmu = underperformSettings.HMU;
        // A workspace qualifies with at least one alert and either AP at or above HPU or AM at or
        // above HMU; e.g. with HPU 80 and HMU 90, AP 85 and AM 10 is included.
        return db.DirectoryWorkspaces.Where(x => x.AlertCount >= 1 && (x.AP >= hpu || x.AM >= hmu)).Select(x => new UnderperformingDetail
        {
          Id = x.DirectoryWorkspaceId,
          WorkSpaceId = x.WorkSpId,
          AP = x.AP,
          AM = x.AM,
          ComputeType = x.ComputeTypeName,
          UserName = x.Username,
          PerformanceEvents = x.AlertCount
        }).OrderByDescending(x => x.PerformanceEvents).ToList();
      }
    }

    public List<UnderperformingDetail> GetOverperforming()
    {
      using (var db = _contextFactory.CreateDbContext())
      {
        var underperformSettings = db.PortalConfiguration.FirstOrDefault();
        var lpu = underperformSettings.LPU;
        var lmu = underperformSettings.LMU;
        // Here both AP and AM must be at or below their limits, again with at least one alert;
        // e.g. with LPU 20 and LMU 30, AP 15 and AM 40 is excluded.
        return db.DirectoryWorkspaces.Where(x => x.AlertCount >= 1 && (x.AP <= lpu && x.AM <= lmu)).Select(x => new UnderperformingDetail
        {
          Id = x.DirectoryWorkspaceId,
          WorkSpaceId = x.WorkSpId,
          AP = x.AP,
          AM = x.AM,
          ComputeType = x.ComputeTypeName,
          UserName = x.Username,
          PerformanceEvents = x.AlertCount
        }).OrderByDescending(x => x.PerformanceEvents).ToList();
      }
    }

    public List<WorkspaceActivity> GetUserActivityData(string username)
    {
      using (var db = _contextFactory.CreateDbContext())
      {
        return db.Activities.Where(x => x.Username == username).OrderByDescending(x => x.ActivityTime).ToList();
      }
    }

    public void LogCreation(string workspaceId, string username)
    {
      using (var db = _contextFactory.CreateDbContext())
      {
        // Skips the insert when a creation row already exists for this workspace and user, so
        // repeated calls record a single creation.
        if (!db.WorkspaceProvisionLogs.Any(x => x.WorkspaceId == workspaceId && x.Username == username && x.Creation == true))
        {
          var workspaceLog = new WorkspaceProvisionLog
          {
            WorkspaceId = workspaceId,
            Username = username,
            LogDate = DateTime.Now,
            Year = DateTime.Now.Year,
            Month = DateTime.Now.Month,
            Creation = true,
            Deletion = false
          };
          db.WorkspaceProvisionLogs.Add(workspaceLog);
          db.SaveChanges();
        }
      }
    }

    public void LogDeletion(string workspaceId, string username)
    {
      using (var db = _contextFactory.CreateDbContext())
      {
        // Portal tasks for this workspace and user are removed and saved first, before the
        // deletion entry is considered; SaveChanges runs even when nothing was removed.
        var tasks = db.PortalTasks.Where(x => x.workspaceid == workspaceId && x.UserName == username).ToList();
        if (tasks.Count > 0)
        {
          db.PortalTasks.RemoveRange(tasks);
        }
        db.SaveChanges();

        // Same duplicate guard as LogCreation, keyed on the Deletion flag instead.
        if (!db.WorkspaceProvisionLogs.Any(x => x.WorkspaceId == workspaceId && x.Username == username && x.Deletion == true))
        {
          var workspaceLog = new WorkspaceProvisionLog
          {
            WorkspaceId = workspaceId,
            Username = username,
            LogDate = DateTime.Now,
            Year = DateTime.Now.Year,
            Month = DateTime.Now.Month,
            Creation = false,
            Deletion = true
          };
          db.WorkspaceProvisionLogs.Add(workspaceLog);
          db.SaveChanges();
        }
      }
    }
  }
}
