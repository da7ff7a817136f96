/*
 * Manages item categories. Each category holds a name, a description, several account Ids, and
 * default sales tax, purchase tax and unit Ids. Add and Update validate first: the name is
 * trimmed, and a blank name or one already used by another row is rejected; then every column is
 * written from the model. Delete refuses while any row in TblItemSubCategory points at the
 * category. Status toggling is unsupported because no status column is read or written.
 */
using Dapper;
using System.Threading.Tasks;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;
using global::MySqlConnector;

namespace FiscalApp.Lib.Repositories.MasterRep;

public class ItemCategoryRepository : MasterBase, IMasterRepository<ItemCategory>
{
    public ItemCategoryRepository(ITenantContext tenantContext)
        : base(tenantContext) { }

    public async Task<IEnumerable<ItemCategory>> GetAllAsync()
    {
        SqlQuery = @"
SELECT `Id`, `Name`, `Description`, `AccIdAsset`, `AccIdIncome`, `AccIdCogs`,
       `AccIdProduction`, `AccIdConsumption`, `AccIdExp`, `AccIdDepreciation`,
       `DefSalesTaxId`, `DefPurchaseTaxId`, `DefUnitId`
FROM `TblItemCategory`
ORDER BY `Name` ASC;";

        return await GetDataListAsync<ItemCategory>(SqlQuery);
    }

    // Categories have no active/inactive flag in this schema.
    public Task<IEnumerable<ItemCategory>> GetActiveAsync()
    {
        return GetAllAsync();
    }

    public async Task<ItemCategory?> GetByIdAsync(int id)
    {
        SqlQuery = @"
SELECT `Id`, `Name`, `Description`, `AccIdAsset`, `AccIdIncome`, `AccIdCogs`,
       `AccIdProduction`, `AccIdConsumption`, `AccIdExp`, `AccIdDepreciation`,
       `DefSalesTaxId`, `DefPurchaseTaxId`, `DefUnitId`
FROM `TblItemCategory`
WHERE `Id` = @Id;";

        return await GetDataSingleAsync<ItemCategory>(SqlQuery, new { Id = id });
    }

    public async Task<bool> AddAsync(ItemCategory model)
    {
        // Only Name is checked. The account, tax and unit Ids are inserted exactly as they are set
        // on the model.
        await ValidateAndOptimizeModelAsync(model);

        SqlQuery = @"
INSERT INTO `TblItemCategory`
(`Name`, `Description`, `AccIdAsset`, `AccIdIncome`, `AccIdCogs`, `AccIdProduction`,
 `AccIdConsumption`, `AccIdExp`, `AccIdDepreciation`, `DefSalesTaxId`, `DefPurchaseTaxId`, `DefUnitId`)
VALUES
(@Name, @Description, @AccIdAsset, @AccIdIncome, @AccIdCogs, @AccIdProduction,
 @AccIdConsumption, @AccIdExp, @AccIdDepreciation, @DefSalesTaxId, @DefPurchaseTaxId, @DefUnitId);";

        var rows = await ExecuteAsync(SqlQuery, model);
        return rows > 0;
    }

    public async Task<bool> UpdateAsync(ItemCategory model)
    {
        // The duplicate check excludes this model's Id, so saving a category under its own current
        // name passes.
        await ValidateAndOptimizeModelAsync(model);

        SqlQuery = @"
UPDATE `TblItemCategory`
SET `Name` = @Name, `Description` = @Description,
    `AccIdAsset` = @AccIdAsset, `AccIdIncome` = @AccIdIncome, `AccIdCogs` = @AccIdCogs,
    `AccIdProduction` = @AccIdProduction, `AccIdConsumption` = @AccIdConsumption,
    `AccIdExp` = @AccIdExp, `AccIdDepreciation` = @AccIdDepreciation,
    `DefSalesTaxId` = @DefSalesTaxId, `DefPurchaseTaxId` = @DefPurchaseTaxId, `DefUnitId` = @DefUnitId
WHERE `Id` = @Id;";

        var rows = await ExecuteAsync(SqlQuery, model);
        return rows > 0;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        // Block deletion while sub-categories still reference this category.
        SqlQuery = "SELECT COUNT(*) FROM `TblItemSubCategory` WHERE `CatId` = @Id;";
        // The count query runs before the DELETE. A category with, say, 3 sub-categories throws
        // below, and nothing is deleted.
        var childCount = await ExecuteScalarAsync<int>(SqlQuery, new { Id = id });

        if (childCount > 0)
        {
            throw new InvalidOperationException("This category has sub categories. Delete them first.");
        }

        SqlQuery = "DELETE FROM `TblItemCategory` WHERE `Id` = @Id;";

        // Returns false when no category has this Id, since zero rows are affected.
        var rows = await ExecuteAsync(SqlQuery, new { Id = id });
        return rows > 0;
    }

    /// <summary>
    /// Throws rather than returning false, so callers cannot treat categories as toggleable.
    /// </summary>
    public Task<bool> ToggleStatusAsync(int id, bool isActive)
    {
        throw new NotSupportedException("Item categories do not support an active/inactive status.");
    }

    public async Task<bool> ValidateAndOptimizeModelAsync(ItemCategory model)
    {
        // A null name becomes an empty string so it fails the required check. Surrounding spaces
        // are removed before the duplicate lookup, so " Tools " and "Tools" collide.
        model.Name = model.Name?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(model.Name))
        {
            throw new InvalidOperationException("Category name is required.");
        }

        // This check writes SqlQuery, so AddAsync and UpdateAsync assign their own statement only
        // after validation returns.
        SqlQuery = @"
SELECT COUNT(*) FROM `TblItemCategory`
WHERE `Name` = @Name AND `Id` <> @Id;";

        var duplicateNameFound = await ExecuteScalarAsync<int>(SqlQuery, new { Name = model.Name, Id = model.Id });
        if (duplicateNameFound > 0)
        {
            throw new InvalidOperationException($"A category named '{model.Name}' already exists.");
        }

        return true;
    }
}
