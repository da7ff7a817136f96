using FiscalApp.Models.VanSaleModels;

namespace FiscalApp.Lib.Repositories.VanRepos;

public interface IVanRepository
{
    Task<IEnumerable<Van>> GetAllAsync();
    /// <summary>
    /// This may return null, so callers must check.
    /// </summary>
    Task<Van?> GetByIdAsync(int id);
    Task<bool> AddAsync(Van model);
    Task<bool> UpdateAsync(Van model);

    // The VAN a given logged-in user drives (assigned to them), or null if they
    // drive none. Used to let the driver track just their own van.
    Task<Van?> GetByDriverUserIdAsync(int userId);
}
