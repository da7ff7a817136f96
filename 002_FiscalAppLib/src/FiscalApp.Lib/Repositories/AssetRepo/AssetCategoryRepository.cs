/*
 * Reads and writes asset category rows. Every query joins in account names and counts the fixed
 * assets per category. AddAsync and UpdateAsync first pass the model through
 * ValidateAndOptimizeModelAsync, which normalizes it in place and throws on any rule it breaks.
 * Params then binds the model to the SQL. Each method assigns the inherited SqlQuery just before
 * handing it to the MasterBase helpers.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.AssetModels;

namespace FiscalApp.Lib.Repositories.AssetRepo;

public class AssetCategoryRepository(ITenantContext tenantContext)
    : MasterBase(tenantContext), IMasterRepository<AssetCategory>
{
    /// <summary>
    /// The LEFT JOINs keep a category even when one of its account ids has no matching account,
    /// leaving that name null. The two disposal accounts get no name column. AssetCount is a
    /// correlated subquery, so categories with no assets show 0.
    /// </summary>
    private const string SelectSql = @"
SELECT c.*, aa.`AccName` AS AccAssetName, ad.`AccName` AS AccAccumDepName, ae.`AccName` AS AccDepExpenseName,
       (SELECT COUNT(*) FROM `TblFixedAsset` f WHERE f.`CategoryId` = c.`Id`) AS AssetCount
FROM `TblAssetCategory` c
LEFT JOIN `TblAccount` aa ON aa.`Id` = c.`AccIdAsset`
LEFT JOIN `TblAccount` ad ON ad.`Id` = c.`AccIdAccumDep`
LEFT JOIN `TblAccount` ae ON ae.`Id` = c.`AccIdDepExpense`";

    public async Task<IEnumerable<AssetCategory>> GetAllAsync()
    {
        SqlQuery = SelectSql + " ORDER BY c.`Name`;";
        return await GetDataListAsync<AssetCategory>(SqlQuery);
    }

    public async Task<IEnumerable<AssetCategory>> GetActiveAsync()
    {
        SqlQuery = SelectSql + " WHERE c.`IsActive` = 1 ORDER BY c.`Name`;";
        return await GetDataListAsync<AssetCategory>(SqlQuery);
    }

    public async Task<AssetCategory?> GetByIdAsync(int id)
    {
        SqlQuery = SelectSql + " WHERE c.`Id` = @Id;";
        return await GetDataSingleAsync<AssetCategory>(SqlQuery, new { Id = id });
    }

    public async Task<bool> AddAsync(AssetCategory model)
    {
        await ValidateAndOptimizeModelAsync(model);
        SqlQuery = @"
INSERT INTO `TblAssetCategory`
(`Kind`, `Name`, `RegionalName`, `AccIdAsset`, `AccIdAccumDep`, `AccIdDepExpense`, `AccIdDisposalGain`, `AccIdDisposalLoss`,
 `DepMethod`, `UsefulLifeMonths`, `ResidualPercent`, `FirstMonthRule`, `OnePerUnit`, `IsActive`)
VALUES
(@Kind, @Name, @RegionalName, @AccIdAsset, @AccIdAccumDep, @AccIdDepExpense, @AccIdDisposalGain, @AccIdDisposalLoss,
 @DepMethod, @UsefulLifeMonths, @ResidualPercent, @FirstMonthRule, @OnePerUnit, @IsActive);";
        // Id is not in the insert column list, so the Id that Params supplies is ignored here. The
        // result is true only when the affected-row count is above zero.
        return await ExecuteAsync(SqlQuery, Params(model)) > 0;
    }

    public async Task<bool> UpdateAsync(AssetCategory model)
    {
        await ValidateAndOptimizeModelAsync(model);
        // Kind is not in the SET list, so an update never changes a stored category's kind.
        // Validation still applies the rules for the kind carried on the model.
        SqlQuery = @"
UPDATE `TblAssetCategory` SET
    `Name` = @Name, `RegionalName` = @RegionalName, `AccIdAsset` = @AccIdAsset, `AccIdAccumDep` = @AccIdAccumDep,
    `AccIdDepExpense` = @AccIdDepExpense, `AccIdDisposalGain` = @AccIdDisposalGain, `AccIdDisposalLoss` = @AccIdDisposalLoss,
    `DepMethod` = @DepMethod, `UsefulLifeMonths` = @UsefulLifeMonths, `ResidualPercent` = @ResidualPercent,
    `FirstMonthRule` = @FirstMonthRule, `OnePerUnit` = @OnePerUnit, `IsActive` = @IsActive
WHERE `Id` = @Id;";
        return await ExecuteAsync(SqlQuery, Params(model)) > 0;
    }

    public async Task<bool> ToggleStatusAsync(int id, bool isActive)
    {
        SqlQuery = "UPDATE `TblAssetCategory` SET `IsActive` = @IsActive WHERE `Id` = @Id;";
        return await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive }) > 0;
    }

    public async Task<bool> DeleteAsync(int id)
    {
        // Adds the usages in fixed assets and in items. Any total above zero blocks the delete
        // with an exception rather than a false return.
        SqlQuery = "SELECT (SELECT COUNT(*) FROM `TblFixedAsset` WHERE `CategoryId` = @Id) + (SELECT COUNT(*) FROM `TblItem` WHERE `AssetCategoryId` = @Id);";
        if (await ExecuteScalarAsync<int>(SqlQuery, new { Id = id }) > 0)
            throw new InvalidOperationException("This category is in use. Mark it inactive instead.");

        SqlQuery = "DELETE FROM `TblAssetCategory` WHERE `Id` = @Id;";
        return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
    }

    /// <summary>
    /// Trims before the empty-name check and the duplicate query, so "  Cars " is checked and
    /// stored as "Cars". It returns true or throws on the first broken rule, so callers rely on
    /// exceptions, not on the return value.
    /// </summary>
    public async Task<bool> ValidateAndOptimizeModelAsync(AssetCategory model)
    {
        model.Name = model.Name?.Trim() ?? "";
        model.RegionalName = string.IsNullOrWhiteSpace(model.RegionalName) ? null : model.RegionalName.Trim();

        if (model.Name.Length == 0)
            throw new InvalidOperationException("Category name is required.");

        // A prepaid category copies its asset account into the accumulated account. With
        // AccIdAsset 5 and AccIdDepExpense 9, AccIdAccumDep becomes 5, which passes the generic
        // checks below. The three-way distinctness check is skipped for prepaid, where 5 equals 5.
        if (model.Kind == AssetKind.Prepaid)
        {
            if (model.AccIdAsset <= 0) throw new InvalidOperationException("Select the prepaid account.");
            if (model.AccIdDepExpense <= 0) throw new InvalidOperationException("Select the expense account.");
            if (model.AccIdAsset == model.AccIdDepExpense)
                throw new InvalidOperationException("The prepaid and expense accounts must be different.");
            if (model.UsefulLifeMonths < 1 || model.UsefulLifeMonths > 1200)
                throw new InvalidOperationException("The number of months must be between 1 and 1200.");

            model.AccIdAccumDep = model.AccIdAsset;
            model.ResidualPercent = 0;
            model.OnePerUnit = false;
        }
        else
        {
            // Any kind other than Prepaid, including undefined values, is stored as FixedAsset.
            model.Kind = AssetKind.FixedAsset;
        }

        if (model.AccIdAsset <= 0) throw new InvalidOperationException("Select the asset account.");
        if (model.AccIdAccumDep <= 0) throw new InvalidOperationException("Select the accumulated depreciation account.");
        if (model.AccIdDepExpense <= 0) throw new InvalidOperationException("Select the depreciation expense account.");

        if (model.Kind == AssetKind.FixedAsset &&
            (model.AccIdAsset == model.AccIdAccumDep || model.AccIdAsset == model.AccIdDepExpense ||
             model.AccIdAccumDep == model.AccIdDepExpense))
            throw new InvalidOperationException("The asset, accumulated depreciation and depreciation expense accounts must be different.");

        if (model.UsefulLifeMonths < 1 || model.UsefulLifeMonths > 1200)
            throw new InvalidOperationException("Useful life must be between 1 and 1200 months.");
        // A residual of 0 passes, and so does any value under 100, while 100 is rejected.
        if (model.ResidualPercent < 0 || model.ResidualPercent >= 100)
            throw new InvalidOperationException("Residual value must be from 0 to less than 100%.");
        // An undefined rule value is replaced with Prorated rather than rejected.
        if (!Enum.IsDefined(typeof(AssetFirstMonthRule), model.FirstMonthRule))
            model.FirstMonthRule = AssetFirstMonthRule.Prorated;

        // Depreciation is always straight-line.
        model.DepMethod = DepreciationMethod.StraightLine;
        // The pattern leaves null as null and turns 0 or negative ids into null, so an unselected
        // disposal account is stored as null.
        if (model.AccIdDisposalGain is <= 0) model.AccIdDisposalGain = null;
        if (model.AccIdDisposalLoss is <= 0) model.AccIdDisposalLoss = null;

        // Names are unique across both kinds. Excluding the row's own Id lets an update keep its
        // current name.
        SqlQuery = "SELECT COUNT(*) FROM `TblAssetCategory` WHERE `Name` = @Name AND `Id` <> @Id;";
        if (await ExecuteScalarAsync<int>(SqlQuery, new { Name = model.Name, Id = model.Id }) > 0)
            throw new InvalidOperationException($"A category named '{model.Name}' already exists (asset and prepaid categories share names).");

        return true;
    }

    /// <summary>
    /// The enums are cast to int so they bind as integers. The property names match the @
    /// parameters in both the insert and the update.
    /// </summary>
    private static object Params(AssetCategory m) => new
    {
        m.Id, Kind = (int)m.Kind, m.Name, m.RegionalName, m.AccIdAsset, m.AccIdAccumDep, m.AccIdDepExpense,
        m.AccIdDisposalGain, m.AccIdDisposalLoss, DepMethod = (int)m.DepMethod,
        m.UsefulLifeMonths, m.ResidualPercent, FirstMonthRule = (int)m.FirstMonthRule,
        m.OnePerUnit, m.IsActive
    };
}
