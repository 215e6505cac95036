/*
 * Contract for portal tasks: add, delete by id or in bulk, query all, by directory or by workspace
 * and step, and count incomplete tasks.
 */
using Models;

namespace Services
{
    public interface ITaskService
    {
        Task<PortalTask> Add(PortalTask task);

        Task Delete(int id);

        Task Delete(List<PortalTask> tasks);

        Task<List<PortalTask>> Get();

        Task<List<PortalTask>> Get(int workSpaceDirectoryId);

        Task<List<PortalTask>> Get(string workSpaceId, int step);

        int GetIncompleteTasksCount();
    }
}
