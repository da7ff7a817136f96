/*
 * Maintains `TblBranch` rows, each tied to a region, and caps how many branches a tenant may
 * create. `AddAsync` checks the branch count against `GetBranchLimitAsync` before validating and
 * inserting. `UpdateAsync` only validates, and `DeleteAsync` removes rows without checks. Branches
 * have no active flag, so the status operations throw `NotSupportedException`.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;
using System;

namespace FiscalApp.Lib.Repositories.MasterRep
{

    public class BranchRepository : MasterBase, IMasterRepository<Branch>
    {
        private readonly ITenantContext _tenant;

        public BranchRepository(ITenantContext tenantContext) : base(tenantContext)
        {
            _tenant = tenantContext;
        }

        /// <summary>
        /// The tenant context value wins when positive. Otherwise the limit comes from the largest
        /// `MaxBranchLimit` in `TblTenantCompany`, or 1 if the table has no rows. `Math.Max` raises
        /// 0 or negatives to 1, so unlike the user limit there is no unlimited case here. For
        /// example, a context value of 0 with a stored 3 gives 3.
        /// </summary>
        private async Task<int> GetBranchLimitAsync()
        {
            // If the tenant DTO already has a positive limit, use it
            if (_tenant.MaxBranchLimit > 0) return _tenant.MaxBranchLimit;
            // Otherwise read directly from TblTenantCompany
            SqlQuery = @"SELECT COALESCE(MAX(`MaxBranchLimit`), 1) FROM `TblTenantCompany`;";
            var limit = await ExecuteScalarAsync<int>(SqlQuery);
            return Math.Max(1, limit);
        }

        public async Task<IEnumerable<Branch>> GetAllAsync()
        {
            // The LEFT JOIN keeps branches whose region is missing; their region fields come back
            // null.
            SqlQuery = @"
SELECT b.Id,r.Id RegionId,r.Name RegionName,b.Code,b.Name,b.Address,b.ShipToAddress,b.CreatedAt,b.UpdatedAt 
FROM TblBranch b LEFT JOIN TblRegions r ON b.RegionId=r.Id;";

            var response = await GetDataListAsync<Branch>(SqlQuery);
            return response;

        }

        public async Task<Branch?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT b.Id,r.Id RegionId,r.Name RegionName,b.Code,b.Name,b.Address,b.ShipToAddress,b.CreatedAt,b.UpdatedAt 
FROM TblBranch b LEFT JOIN TblRegions r ON b.RegionId=r.Id WHERE b.`Id` = @Id;";
            return await GetDataSingleAsync<Branch>(SqlQuery, new { Id = id });
     
        }

        public async Task<bool> AddAsync(Branch model)
        {
            int limit = await GetBranchLimitAsync();
            SqlQuery = @"SELECT COUNT(*) FROM `TblBranch`;";
            var count = await ExecuteScalarAsync<int>(SqlQuery);
            // Every existing branch counts toward the limit. With limit 1 and one branch present,
            // the message reads "allows 1 branch", and the `limit == 1` check drops the "es".
            if (count >= limit)
                throw new InvalidOperationException(
                    $"Your subscription plan allows {limit} branch{(limit == 1 ? "" : "es")}. " +
                    "Contact support to upgrade your plan.");

            // The limit check happens before validation, so an over-limit request fails with the
            // licence message even when the model is also invalid.
            await ValidateAndOptimizeModelAsync(model);
            SqlQuery = @"
INSERT INTO `TblBranch` (`RegionId`, `Code`, `Name`, `Address`, `ShipToAddress`)
VALUES (@RegionId, @Code, @Name, @Address, @ShipToAddress);";
            var rows = await ExecuteAsync(SqlQuery,  new { model.RegionId, model.Code, model.Name, model.Address, model.ShipToAddress});
            return rows>0;
        }

        public async Task<bool> UpdateAsync(Branch model)
        {
            await ValidateAndOptimizeModelAsync(model);
            SqlQuery = @"
UPDATE `TblBranch`
SET `RegionId` = @RegionId, `Code` = @Code, `Name` = @Name,
    `Address` = @Address, `ShipToAddress` = @ShipToAddress
WHERE `Id` = @Id;";
            // The whole model is passed, and its properties bind to the named parameters,
            // including `@Id`.
            var rows = await ExecuteAsync(SqlQuery,  model);
            return rows > 0;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = @"DELETE FROM `TblBranch` WHERE `Id` = @Id;";
            var rows = await ExecuteAsync(SqlQuery,  new { Id = id });
            return rows > 0;
        }

        public Task<bool> ToggleStatusAsync(int id, bool isActive)
            => throw new NotSupportedException("Branches do not support an active/inactive status.");
        /// <summary>
        /// Trims `Name` and `Code` in place, then requires both to be non-blank, a positive
        /// `RegionId` that exists, and a branch name unused by any other id.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(Branch model)
        {
            if (model == null) throw new Exception("Invalid Model!!!");

            // Trim values
            model.Name = model.Name?.Trim() ?? "";
            model.Code = model.Code?.Trim();

            // --- Validation ---
            if (string.IsNullOrWhiteSpace(model.Code))
                throw new InvalidOperationException("Branch code is required.");

            if (string.IsNullOrWhiteSpace(model.Name))
                throw new InvalidOperationException("Branch name is required.");

            if (model.RegionId <= 0)
                throw new InvalidOperationException("Region is required.");

            // Confirm region exists
            SqlQuery = "SELECT COUNT(*) FROM `TblRegions` WHERE `Id` = @RegionId;";
            int countregion = await ExecuteScalarAsync<int>(SqlQuery, new { model.RegionId });
            if (countregion == 0)
                throw new InvalidOperationException("The selected region does not exist.");

            // Prevent duplicate branch names
            SqlQuery = @"
SELECT COUNT(*) FROM `TblBranch`
WHERE `Name` = @Name AND `Id` <> @Id;";
            // The model's own `Id` is excluded, so renaming a branch to its current name passes.
            // For a new branch, `Id` 0 excludes nothing.
            int countrecord=  await ExecuteScalarAsync<int>(SqlQuery, new { model.Name,model.Id });
            if ( countrecord> 0)
                throw new InvalidOperationException($"A branch named '{model.Name}' already exists.");

            return true;
        }

       public Task<IEnumerable<Branch>> GetActiveAsync()
            => throw new NotSupportedException("Branches do not support an active/inactive status.");
    }

}
