/*
 * Contract for recording workspace activity, compute alerts and stats, and for reading the latest
 * takeCount stats of a compute type.
 */
using Models;

namespace Services
{
    public interface IStatService
    {
        Task AddActivity(WorkspaceActivity request);

        Task CreateComputeAlert(ComputeAlert alert);

        Task<List<Stat>> GetLastXStats(string computeTypeName, int takeCount);

        Task UpdateStats(Stat request);

        Task UpdateWorkspaceStats(Stat request);
    }
}
