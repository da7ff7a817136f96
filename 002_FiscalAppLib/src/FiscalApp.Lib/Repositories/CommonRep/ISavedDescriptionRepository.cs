/*
 * Keeps reusable description texts: list them, save new text for a user, mark one as used, delete.
 */
using FiscalApp.Models.CommonModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public interface ISavedDescriptionRepository
    {
        Task<IEnumerable<SavedDescription>> GetAllAsync();
        Task<SavedDescription> SaveAsync(string text, int userId);
        Task MarkUsedAsync(int id);
        Task<bool> DeleteAsync(int id);
    }
}
