/*
 * Queues removal of one tag name from every WorkSpace that carries it. A query collects each
 * tagged WorkSpace's identifiers, account and region, and one Hangfire job per row calls DeleteTag
 * with those values, the tag name and the user. Callers get only a summary string, and the
 * removals run later.
 */
using System.DirectoryServices.AccountManagement;
using Amazon;
using Amazon.CostExplorer.Model;
using Amazon.DirectoryService;
using Amazon.DirectoryService.Model;
using Amazon.ServiceQuotas;
using Amazon.ServiceQuotas.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpacesWeb;
using Amazon.WorkSpacesWeb.Model;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using System.Data;
using System.Timers;
using Utilities;

namespace Services.AmazonWsm;
public partial class AmazonWorkspaceService : IAmazonWorkspaceService
{
    public async Task<string>? DeleteBulkTag(string tagName, string username)
    {
        // The context is disposed on return, and the jobs get plain values, so they don't depend
        // on it.
        using var dbContext = _contextFactory.CreateDbContext();
        try
        {
            var list = await dbContext.Tags.Where(x => x.TagName == tagName).Select(x => new
            {
                x.WorkSpace.WorkSpId,
                x.WorkSpace.DirectoryId,
                x.WorkSpace.DirectoryWorkspaceId,
                x.WorkSpace.Account,
                x.WorkSpace.Region,
            }).ToListAsync();

            // When nothing matches, the method returns a message rather than throwing.
            if (!list.Any())
            {
                return $"No WorkSpaces found with Tag Name: {tagName}";
            }

            foreach (var workspace in list)
            {
                // A failed enqueue is logged and skipped, so the other WorkSpaces still get
                // queued.
                try
                {
                    BackgroundJob.Enqueue(() => DeleteTag(workspace.WorkSpId, workspace.DirectoryWorkspaceId,
                        workspace.Account, workspace.Region, tagName, username));
                }
                catch (Exception ex)
                {
                    _amazonCoreService.WriteToFile($"AmazonWorkspaceService 2586 {ex.Message} {DateTime.Now}");
                    _loggingService.CreateLog("Error removing tag from WorkSpace", "AmazonWorkspaceService",
                        nameof(DeleteBulkTag), LoggingSeverity.Error, ex);
                }
            }
            // This counts the rows found, not the jobs queued, so a failed enqueue still counts.
            return $"{list.Count} Tags queued for removal";
        }
        catch (Exception e)
        {
            _loggingService.CreateLog(e.Message, "AmazonWorkspaceService", nameof(DeleteBulkTag),
                LoggingSeverity.Error, e);
            // The exception is rethrown after logging, so callers still see query failures.
            throw;
        }
    }
}
