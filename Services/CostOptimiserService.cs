/*
 * Picks the most expensive workspace from the month before the latest fetch and attaches its
 * average recent memory and CPU use.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Utilities;
using Models;
using Models.Context;
using Models.Dto;

namespace Services
{
    public partial class CostOptimiserService
    {
        public async Task<CostSummaryHighlight> CostSummaryHighlight()
        {
            CostSummaryHighlight highlight = new CostSummaryHighlight();

            using (var db = _contextFactory.CreateDbContext())
            {
                try
                {
                    // The last day of the month before the newest DateFetched becomes the day to
                    // inspect. With no Hours rows at all this line throws, and the catch below
                    // handles it.
                    DateTime analysedMonth = (await db.Hours.OrderByDescending(x => x.DateFetched).FirstOrDefaultAsync()).DateFetched.AddMonths(-1);
                    DateTime ldom = new DateTime(analysedMonth.Year, analysedMonth.Month, DateTime.DaysInMonth(analysedMonth.Year, analysedMonth.Month));

                    // The row with the highest TotalCost on that day becomes the highlight.
                    Hours highlightHours = await db.Hours.OrderByDescending(x => x.TotalCost).FirstOrDefaultAsync(x => x.DateFetched.Date == ldom.Date);
                    DirectoryWorkspace workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == highlightHours.WorkspaceID);

                    highlight.Highlight = highlightHours;
                    highlight.Workspace = workspace;
                    if (workspace != null && !string.IsNullOrEmpty(workspace.OsVersion)) //We know the os for the highlighted workspace.
                    {
                        // Averages the 24 most recent Stats rows whose ComputeTypeName equals the
                        // workspace's ComputerName.
                        double memalloc = db.Stats.OrderByDescending(x => x.Updatetime).Where(x => x.ComputeTypeName == workspace.ComputerName).Take(24).Average(x => x.MemoryInUse);
                        double cpuutil = db.Stats.OrderByDescending(x => x.Updatetime).Where(x => x.ComputeTypeName == workspace.ComputerName).Take(24).Average(x => x.ProcessorInUse);

                        highlight.Memory = Math.Round(memalloc, 2);
                        highlight.CPU = Math.Round(cpuutil, 2);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged as Critical, and the highlight is returned with
                    // whatever fields were already set.
                    _loggingService.CreateLog(ex.Message, "CostOptimiserServie", "CostSummaryHighlight", LoggingSeverity.Critical, ex, LogSource.Bradetro);
                }

                return highlight;
            }
        }
    }
}
