/*
 * Adds to the shared master repository a project search by optional text, capped at a limit.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.CommonRep;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public interface IProjectRepository : IMasterRepository<Project>
    {
        Task<IEnumerable<Project>> SearchAsync(string? searchQuery, int limit);
    }
}
