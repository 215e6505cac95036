/*
 * Writes and reads monitoring data. Stat samples, compute alerts and workspace activity are
 * appended as new rows, while UpdateWorkspaceStats copies uptime and OS version from a sample onto
 * the matching DirectoryWorkspaces row. Each call opens and disposes its own context.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.AmazonWsm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services
{
    public class StatService : IStatService
    {
        private IDbContextFactory<WsmContext> _contextFactory;
        public StatService(IDbContextFactory<WsmContext> contextFactory,IAmazonWorkspaceService workspacesService) 
        {
            _contextFactory = contextFactory;

        }

        public async Task UpdateStats(Stat request)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Updatetime is overwritten with local time, which is what
                // SchedulerService.UpdateLicenseUsage compares against when it prunes old rows.
                request.Updatetime = DateTime.Now;
                await db.Stats.AddAsync(request);
                await db.SaveChangesAsync();

            }
        }
        public async Task UpdateWorkspaceStats(Stat request)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // The workspace is matched by comparing its ComputerName with the sample's
                // ComputeTypeName; when none matches, the sample is ignored.
                var workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.ComputerName == request.ComputeTypeName);
                if (workspace != null)
                {
                    // A null Uptime keeps the stored value, whereas OsVersion is copied even when
                    // it is null.
                    if (request.Uptime != null)
                    {
                        workspace.Uptime = request.Uptime;

                    }
                    workspace.OsVersion = request.OsVersion;
                    await db.SaveChangesAsync();
                }

            }

        }
        public async Task<List<Stat>> GetLastXStats(string computeTypeName,int takeCount)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Newest samples come first by id; with takeCount 5 and only 3 matching rows,
                // those 3 are returned.
                var results = await db.Stats.Where(x => x.ComputeTypeName == computeTypeName).OrderByDescending(x => x.id).Take(takeCount).ToListAsync();
                return results;
            }
        }
        public async Task CreateComputeAlert(ComputeAlert alert)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                await db.ComputeAlerts.AddAsync(alert);
                await  db.SaveChangesAsync();
            }
        }

        public async Task AddActivity(WorkspaceActivity request)
        {
            using (var db = _contextFactory.CreateDbContext())
            {

                await db.Activities.AddAsync(request);
                await db.SaveChangesAsync();


            }
        }

    }
}
