/*
 * Reads and writes warehouse rows in TblWarehouse through the base class's shared SqlQuery field
 * and its execute and query helpers. AddAsync and UpdateAsync first send the model through
 * ValidateAndOptimizeModelAsync, which trims the code and name, requires both, and rejects a name
 * that another row already uses. UpdateAsync also refuses to change a warehouse's branch. The
 * write methods return true when at least one row was affected.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep;

public class WarehouseRepository : MasterBase, IMasterRepository<Warehouse>
{
    public WarehouseRepository(ITenantContext tenantContext) : base(tenantContext)
    {
    }

    public async Task<bool> AddAsync(Warehouse model)
    {
        // Validation assigns its own duplicate-name query to SqlQuery, so it has to run before the
        // INSERT text is stored there; in the other order the INSERT would be overwritten.
        await ValidateAndOptimizeModelAsync(model);
        SqlQuery = @"
INSERT INTO `TblWarehouse` (`BranchId`, `Code`, `Name`, `LocationAddress`, `IsVirtual`, `AllowUnpackedStock`)
VALUES (@BranchId, @Code, @Name, @LocationAddress, @IsVirtual, @AllowUnpackedStock);";

        return await ExecuteAsync(SqlQuery, model) > 0;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        SqlQuery = "DELETE FROM `TblWarehouse` WHERE `Id` = @Id;";
        return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
    }

    /// <summary>
    /// IsActive is the flag that ToggleStatusAsync and UpdateAsync set, so deactivated warehouses
    /// are left out here.
    /// </summary>
    public async Task<IEnumerable<Warehouse>> GetActiveAsync()
    {
        SqlQuery = @"
SELECT * FROM TblWarehouse WHERE `IsActive` = 1;";

        return await GetDataListAsync<Warehouse>(SqlQuery);
    }

    public async Task<IEnumerable<Warehouse>> GetAllAsync()
    {
        SqlQuery = @"
SELECT * FROM TblWarehouse;";

        return await GetDataListAsync<Warehouse>(SqlQuery);
    }

    public async Task<Warehouse> GetByIdAsync(int id)
    {
        SqlQuery = @"
SELECT * FROM TblWarehouse WHERE `Id` = @Id;";

        return await GetDataSingleAsync<Warehouse>(SqlQuery, new { Id = id });
    }

    public async Task<bool> ToggleStatusAsync(int id, bool isActive)
    {
        SqlQuery = "UPDATE `TblWarehouse` SET `IsActive` = @IsActive WHERE `Id` = @Id;";
        return await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive }) > 0;
    }

    public async Task<bool> UpdateAsync(Warehouse model)
    {
        // Runs first for the same reason as in AddAsync: it overwrites SqlQuery.
        await ValidateAndOptimizeModelAsync(model);

        // A warehouse's branch cannot be changed through this update; the "Move to branch" page
        // is the place that changes it.
        var currentBranchId = await ExecuteScalarAsync<int>(
            "SELECT `BranchId` FROM `TblWarehouse` WHERE `Id` = @Id;", new { Id = model.Id });
        // A stored branch of 0 skips the check. For example, a stored BranchId of 3 with a model
        // BranchId of 5 throws before any UPDATE runs.
        if (currentBranchId != 0 && currentBranchId != model.BranchId)
            throw new InvalidOperationException(
                "The branch of an existing warehouse cannot be changed here. Use 'Move to branch…' so its documents and journal entries move with it.");

        SqlQuery = @"
UPDATE `TblWarehouse`
SET `BranchId` = @BranchId, `Code` = @Code, `Name` = @Name,
    `LocationAddress` = @LocationAddress, `IsActive` = @IsActive, `IsVirtual` = @IsVirtual,
    `AllowUnpackedStock` = @AllowUnpackedStock
WHERE `Id` = @Id;";

        return await ExecuteAsync(SqlQuery, model) > 0;
    }

    public async Task<bool> ValidateAndOptimizeModelAsync(Warehouse model)
    {
        if (model == null)
        {
            throw new Exception("Invalid Model!!!");
        }

        // A null value becomes an empty string, so the required checks below reject it instead of
        // failing on null.
        model.Name = (model.Name ?? "").Trim();
        model.Code = (model.Code ?? "").Trim();

        if (string.IsNullOrWhiteSpace(model.Code))
        {
            throw new InvalidOperationException("Warehouse code is required.");
        }

        if (string.IsNullOrWhiteSpace(model.Name))
        {
            throw new InvalidOperationException("Warehouse name is required.");
        }

        // Excluding the row's own Id lets an update keep its current name without counting as a
        // duplicate of itself.
        SqlQuery = @"
SELECT COUNT(*) FROM `TblWarehouse`
WHERE `Name` = @Name AND `Id` <> @Id;";

        var duplicateCount = await ExecuteScalarAsync<int>(SqlQuery, new { Name = model.Name, Id = model.Id });
        if (duplicateCount > 0)
        {
            throw new InvalidOperationException($"A warehouse named '{model.Name}' already exists.");
        }

        return true;
    }
}
