/*
 * Declares per-user branch and warehouse access: the branches and warehouses a user may use, as
 * objects or ids, a check of a branch with an optional warehouse, and reading or saving a user's
 * whole access configuration.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep;

public interface IUserBranchAccessRepository
{
    Task<IEnumerable<Branch>> GetAccessibleBranchesAsync(int userId);
    Task<List<int>> GetAccessibleBranchIdsAsync(int userId);
    Task<IEnumerable<Warehouse>> GetAccessibleWarehousesAsync(int userId, int branchId);
    Task<List<int>> GetAccessibleWarehouseIdsAsync(int userId);
    Task<bool> ValidateAccessAsync(int userId, int branchId, int? warehouseId);
    Task<UserBranchAccessConfig> GetUserAccessConfigAsync(int userId);
    Task<bool> SaveUserAccessConfigAsync(UserBranchAccessConfig config);
}
