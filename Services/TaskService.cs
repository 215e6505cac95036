/*
 * Reads and writes PortalTask rows, each method through a fresh, disposed context. The list
 * queries return only incomplete tasks, except the lookup by workspace id and step.
 */
using Models.Context;
using Models;
using Services.AmazonWsm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Services
{
    public class TaskService : ITaskService
    {
        private IDbContextFactory<WsmContext> _contextFactory { get; set; }

        public TaskService(IDbContextFactory<WsmContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }
        public int GetIncompleteTasksCount() 
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return db.PortalTasks.Count(x => x.Completed == false);
            }
        }
        /// <summary>
        /// Returns the same instance that was added, after saving, so any key generated by the
        /// database is already set on it.
        /// </summary>
        public async Task<PortalTask> Add(PortalTask task)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                db.PortalTasks.Add(task);
                await db.SaveChangesAsync();
                return task;
            }
        }
        /// <summary>
        /// Incomplete tasks, ordered with the oldest UpdateTime first.
        /// </summary>
        public async Task<List<PortalTask>> Get()
        {
            using (var db = _contextFactory.CreateDbContext())
            {                
                return await db.PortalTasks.Where(x=>x.Completed==false).OrderBy(x=>x.UpdateTime).ToListAsync();
            }
        }
        /// <summary>
        /// Same ordering, limited to one workspace directory id.
        /// </summary>
        public async Task<List<PortalTask>> Get(int workSpaceDirectoryId)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.PortalTasks.Where(x => x.Completed == false && x.WorkSpaceDirectoryId == workSpaceDirectoryId).OrderBy(x=>x.UpdateTime).ToListAsync();
            }

        }

        /// <summary>
        /// Unlike the other overloads, this one includes completed tasks and leaves the order
        /// undefined.
        /// </summary>
        public async Task<List<PortalTask>> Get(string workSpaceId, int step)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Filters on the given step.
                return await db.PortalTasks.Where(x => x.workspaceid == workSpaceId && x.Step == step).ToListAsync();

            }
        }
        public async Task Delete(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // FindAsync returns null for an unknown id, and then nothing is removed.
                var entity = await db.PortalTasks.FindAsync(id);
                if (entity == null)
                    return;
                db.PortalTasks.Remove(entity);
                await db.SaveChangesAsync();
            }
        }
        /// <summary>
        /// The tasks are attached to this new context and marked deleted, so only their keys
        /// matter; an empty list saves nothing.
        /// </summary>
        public async Task Delete(List<PortalTask> tasks) 
        {
            using(var db = _contextFactory.CreateDbContext()) 
            {
                db.PortalTasks.RemoveRange(tasks);
                await db.SaveChangesAsync();
            }
        }



    }
}
