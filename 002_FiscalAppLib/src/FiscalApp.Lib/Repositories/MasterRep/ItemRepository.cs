/*
 * Reads and writes item master data in a MySQL database through Dapper: the TblItem row, its unit
 * rows in TblItemUnit, price-list prices, paged and searched listings, suggested item codes and
 * on-hand quantities summed from TblStockLedger. Add and update run ValidateAndOptimizeModelAsync
 * first. It checks references, clears fields that do not apply to the item type and rebuilds the
 * unit list around one base row. They then write the item, replace its unit rows, save POS fields
 * and log the change in one transaction that rolls back if any step throws. Each method puts its
 * SQL in the inherited SqlQuery member just before running it, so a query has to be set and run in
 * that order inside one method. The listing, position and count queries share one filter fragment,
 * which keeps their results consistent with each other.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.PosRepo;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// Gets its connection factory, query helpers, authorization check and the tenantContext that
    /// gates fixed-asset items from MasterBase. The unit repository is used only to confirm that
    /// the base unit exists during validation.
    /// </summary>
    public class ItemRepository : MasterBase, IItemRepository, IMasterRepository<Item>
    {
        /// <summary>
        /// Read only in ValidateAndOptimizeModelAsync: the unit it returns supplies the UnitId of
        /// the base ItemUnit row that validation appends.
        /// </summary>
        private readonly IMasterRepository<Unit> _unitRepo;

        /// <summary>
        /// Each clause has the form "parameter IS NULL OR match", so a null parameter switches that
        /// filter off. A non-null Search must appear as a substring of at least one of five text
        /// columns; for example, Search "ab" becomes LIKE '%ab%'. The fragment needs table alias i
        /// and all five parameters in the parameter object. GetPageAsync uses it for the rows and
        /// the count, and GetPagePositionAsync uses it too, so any change here moves all three
        /// together.
        /// </summary>
        private const string ItemPageWhere = @"
WHERE (@Search IS NULL OR i.`ItemName` LIKE CONCAT('%', @Search, '%') OR i.`RegionalName` LIKE CONCAT('%', @Search, '%') OR i.`ItemCode` LIKE CONCAT('%', @Search, '%')
       OR i.`BarCode` LIKE CONCAT('%', @Search, '%') OR i.`ItemPartNumber` LIKE CONCAT('%', @Search, '%'))
  AND (@TypeId IS NULL OR i.`TypeId` = @TypeId)
  AND (@CatId IS NULL OR i.`CatId` = @CatId)
  AND (@SubCatId IS NULL OR i.`SubCatId` = @SubCatId)
  AND (@IsActive IS NULL OR i.`IsActive` = @IsActive)";

        public ItemRepository(ITenantContext tenantContext, IMasterRepository<Unit> unitRepo) : base(tenantContext)
        {
            _unitRepo = unitRepo;
        }

        /// <summary>
        /// The order is validation, then the user id check, then the Add-right check, and only then
        /// a connection and transaction. Invalid input therefore fails before any database write.
        /// Returns true when the insert produced a positive id.
        /// </summary>
        public async Task<bool> AddAsync(Item model)
        {
            // 1. Validation and unit/default assignment
            await ValidateAndOptimizeModelAsync(model);

            // Validation checks UserIdAdd only when ItemId < 1. This check still requires an
            // adding user when a caller passes a model that already carries an ItemId.
            if (model.UserIdAdd <= 0)
            {
                throw new Exception("Invalid User!!!");
            }

            // Exceptions thrown here and in validation are outside the try block, so they reach
            // the caller unwrapped and with their own exception types.
            if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.Items, RightType.Add))
            {
                throw new Exception("User not authorized!!!");
            }

            using IDbConnection cn = DapperConnection();
            // BeginTransaction needs an open connection; the check opens it only if the factory
            // returned it closed.
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }

            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // Returns LAST_INSERT_ID() via ExecuteScalarAsync<int>
                SqlQuery = @"
INSERT INTO `TblItem` (
    `TypeId`, `ItemCode`, `ItemPartNumber`, `ItemName`, `RegionalName`, `Description`, `BarCode`,
    `ItemBrand`, `ItemBrandModel`, `ItemBrandMakeYear`, `ItemCost`, `BaseSellPrice`, `CatId`, `SubCatId`, `AssetCategoryId`,
    `BaseUnitId`, `HasMultiUnit`, `DefUnitPurchase`, `DefUnitSale`, `PreferedClientId`,
    `AccIdAsset`, `AccIdIncome`, `AccIdCogs`, `AccIdProduction`, `AccIdConsumption`, `AccIdExp`, `AccIdDepreciation`,
    `DefSalesTaxId`, `DefSalesTaxIdReadonly`, `DefPurchaseTaxId`, `DefPurchaseTaxIdReadonly`,
    `IsActive`, `UserIdAdd`, `UserIdModify`, `ReorderLevel`, `RackPosition`, `TrackingMethod`,
    `DefaultExpiryDayCount`, `DefaultBestBeforeDayCount`, `DefaultAlertDayCount`, `RequiredPacking`,
    `RestockOnSaleReturn`, `AlwaysManualBatch`, `CostingMethod`,
    `PosGroupId`, `PosDisplayName`, `PosDisplayNameRegional`, `PosImagePath`
) VALUES (
    @TypeId, @ItemCode, @ItemPartNumber, @ItemName, @RegionalName, @Description, @BarCode,
    @ItemBrand, @ItemBrandModel, @ItemBrandMakeYear, @ItemCost, @BaseSellPrice, @CatId, @SubCatId, @AssetCategoryId,
    @BaseUnitId, @HasMultiUnit, @DefUnitPurchase, @DefUnitSale, @PreferedClientId,
    @AccIdAsset, @AccIdIncome, @AccIdCogs, @AccIdProduction, @AccIdConsumption, @AccIdExp, @AccIdDepreciation,
    @DefSalesTaxId, @DefSalesTaxIdReadonly, @DefPurchaseTaxId, @DefPurchaseTaxIdReadonly,
    @IsActive, @UserIdAdd, @UserIdModify, @ReorderLevel, @RackPosition, @TrackingMethod,
    @DefaultExpiryDayCount, @DefaultBestBeforeDayCount, @DefaultAlertDayCount, @RequiredPacking,
    @RestockOnSaleReturn, @AlwaysManualBatch, @CostingMethod,
    @PosGroupId, @PosDisplayName, @PosDisplayNameRegional, @PosImagePath
);
SELECT LAST_INSERT_ID();";

                DynamicParameters parameters = BuildItemParams(model);

                // Both statements run as one command on this connection. LAST_INSERT_ID() is
                // scoped to the connection, and the scalar comes from the trailing SELECT, so the
                // new id belongs to this insert.
                int newItemId = await cn.ExecuteScalarAsync<int>(
                    SqlQuery,
                    parameters,
                    transaction: transaction);

                // The generated id is written back before the following steps because
                // SyncItemUnitsAsync stamps it onto each unit row and the POS and change-log calls
                // receive the model or the id.
                model.ItemId = newItemId;

                // isInsert: true skips the delete step, because a brand-new item has no unit rows
                // to remove.
                await SyncItemUnitsAsync(cn, transaction, model, isInsert: true);

                // Kitchen/POS menu fields are persisted atomically alongside the item row.
                await PosItemData.SaveAsync(cn, transaction, model);

                // The item's change timeline starts with a created entry.
                await ItemChangeLog.LogCreatedAsync(cn, transaction, newItemId, model.UserIdAdd);

                // The commit comes after the item row, the unit rows, the POS data and the created
                // log entry have all been written, so a failure in any of them leaves no partial
                // item behind.
                transaction.Commit();
                return newItemId > 0;
            }
            catch (Exception ex)
            {
                // The rollback undoes every write made in this transaction. The exception is then
                // rethrown as a plain Exception with the same message and the original as
                // InnerException, so a caller sees the type Exception even when an
                // InvalidOperationException was raised inside.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Follows the same sequence as AddAsync but checks UserIdModify and the Modify right. It
        /// returns whether the TblItem UPDATE touched a row, ignoring the unit, POS and log steps.
        /// </summary>
        public async Task<bool> UpdateAsync(Item model)
        {
            // 1. Validation and unit/default assignment
            await ValidateAndOptimizeModelAsync(model);

            // Validation checks UserIdModify only when ItemId is at least 1. This check still
            // applies when a caller sends a model without an id.
            if (model.UserIdModify <= 0)
            {
                throw new Exception("Invalid User!!!");
            }

            if (!await IsUserAuthorizeAsync(model.UserIdModify, AppActivity.Items, RightType.Modify))
            {
                throw new Exception("User not authorized!!!");
            }

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }

            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // Snapshot before the update so the saved change can be diffed for the item's
                // change timeline (ItemChangeLog).
                List<KeyValuePair<string, string>> before =
                    await ItemChangeLog.SnapshotAsync(cn, transaction, model.ItemId);

                // CostingMethodFrom is assigned before CostingMethod on purpose. MySQL evaluates
                // single-table UPDATE assignments left to right, so the IF still compares against
                // the old CostingMethod; in the reverse order the values would always match and
                // the date would never reset. The <=> operator treats NULL as equal to NULL.
                // Example: stored NULL and new NULL keeps the old date, while stored NULL and new
                // 1 sets it to @Today. UserIdAdd is not part of the SET list, so the creating user
                // is kept.
                SqlQuery = @"
UPDATE `TblItem` SET
    `TypeId` = @TypeId, `ItemCode` = @ItemCode, `ItemPartNumber` = @ItemPartNumber,
    `ItemName` = @ItemName, `RegionalName` = @RegionalName, `Description` = @Description, `BarCode` = @BarCode,
    `ItemBrand` = @ItemBrand, `ItemBrandModel` = @ItemBrandModel, `ItemBrandMakeYear` = @ItemBrandMakeYear,
    `ItemCost` = @ItemCost, `BaseSellPrice` = @BaseSellPrice, `CatId` = @CatId, `SubCatId` = @SubCatId, `AssetCategoryId` = @AssetCategoryId, `BaseUnitId` = @BaseUnitId,
    `HasMultiUnit` = @HasMultiUnit, `DefUnitPurchase` = @DefUnitPurchase, `DefUnitSale` = @DefUnitSale,
    `PreferedClientId` = @PreferedClientId, `AccIdAsset` = @AccIdAsset, `AccIdIncome` = @AccIdIncome,
    `AccIdCogs` = @AccIdCogs, `AccIdProduction` = @AccIdProduction, `AccIdConsumption` = @AccIdConsumption,
    `AccIdExp` = @AccIdExp, `AccIdDepreciation` = @AccIdDepreciation, `DefSalesTaxId` = @DefSalesTaxId,
    `DefSalesTaxIdReadonly` = @DefSalesTaxIdReadonly, `DefPurchaseTaxId` = @DefPurchaseTaxId,
    `DefPurchaseTaxIdReadonly` = @DefPurchaseTaxIdReadonly, `IsActive` = @IsActive, `UserIdModify` = @UserIdModify,
    `ReorderLevel` = @ReorderLevel, `RackPosition` = @RackPosition, `TrackingMethod` = @TrackingMethod,
    `DefaultExpiryDayCount` = @DefaultExpiryDayCount, `DefaultBestBeforeDayCount` = @DefaultBestBeforeDayCount,
    `DefaultAlertDayCount` = @DefaultAlertDayCount, `RequiredPacking` = @RequiredPacking,
    `RestockOnSaleReturn` = @RestockOnSaleReturn, `AlwaysManualBatch` = @AlwaysManualBatch,
    `CostingMethodFrom` = IF(`CostingMethod` <=> @CostingMethod, `CostingMethodFrom`, @Today),
    `CostingMethod` = @CostingMethod,
    `PosGroupId` = @PosGroupId, `PosDisplayName` = @PosDisplayName,
    `PosDisplayNameRegional` = @PosDisplayNameRegional, `PosImagePath` = @PosImagePath
WHERE `ItemId` = @ItemId;";

                // The same builder feeds both statements, so a column added to either the INSERT
                // or the UPDATE needs its parameter here.
                DynamicParameters parameters = BuildItemParams(model);

                int rowsAffected = await cn.ExecuteAsync(
                    SqlQuery,
                    parameters,
                    transaction: transaction);

                // The item's unit rows are deleted and re-inserted from model.Units, which
                // validation has just rebuilt.
                await SyncItemUnitsAsync(cn, transaction, model, isInsert: false);

                await PosItemData.SaveAsync(cn, transaction, model);

                // The "Changed" entry is computed from the before snapshot and the state after the
                // row and unit writes, all inside the same transaction.
                await ItemChangeLog.LogChangesAsync(cn, transaction, model.ItemId, before, model.UserIdModify, "Changed");

                transaction.Commit();
                return rowsAffected > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Converts the model into named parameters. Optional references that are zero or negative
        /// become NULL, so the database stores "none" rather than an id of 0. Required references
        /// such as TypeId, CatId and BaseUnitId are passed unchanged, because validation has
        /// already checked them. Enum fields are passed as their int values.
        /// </summary>
        private DynamicParameters BuildItemParams(Item model)
        {
            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("@TypeId", model.TypeId);
            parameters.Add("@ItemId", model.ItemId);
            parameters.Add("@ItemCode", model.ItemCode);
            parameters.Add("@ItemPartNumber", model.ItemPartNumber);
            parameters.Add("@ItemName", model.ItemName);
            parameters.Add("@RegionalName", model.RegionalName);
            parameters.Add("@Description", model.Description);
            parameters.Add("@BarCode", model.BarCode);
            parameters.Add("@ItemBrand", model.ItemBrand);
            parameters.Add("@ItemBrandModel", model.ItemBrandModel);
            parameters.Add("@ItemBrandMakeYear", model.ItemBrandMakeYear);
            parameters.Add("@ItemCost", model.ItemCost);
            parameters.Add("@BaseSellPrice", model.BaseSellPrice);
            parameters.Add("@CatId", model.CatId);
            // For the nullable SubCatId, a null value makes "> 0" false, so both null and
            // non-positive values are stored as NULL.
            parameters.Add("@SubCatId", model.SubCatId > 0 ? model.SubCatId : null);
            // AssetCategoryId is kept only for fixed-asset items. Saving an item under any other
            // type therefore clears a previously stored asset category.
            parameters.Add("@AssetCategoryId",
                model.TypeId == ItemTypeValues.FixedAsset && model.AssetCategoryId > 0
                    ? model.AssetCategoryId : (int?)null);
            parameters.Add("@BaseUnitId", model.BaseUnitId);
            parameters.Add("@HasMultiUnit", model.HasMultiUnit);
            parameters.Add("@DefUnitPurchase", model.DefUnitPurchase);
            parameters.Add("@DefUnitSale", model.DefUnitSale);
            // The same rule applies to the preferred client, each account id and both default tax
            // ids: 0 or less means none and is stored as NULL.
            parameters.Add("@PreferedClientId", model.PreferedClientId > 0 ? model.PreferedClientId : null);
            parameters.Add("@AccIdAsset", model.AccIdAsset > 0 ? model.AccIdAsset : null);
            parameters.Add("@AccIdIncome", model.AccIdIncome > 0 ? model.AccIdIncome : null);
            parameters.Add("@AccIdCogs", model.AccIdCogs > 0 ? model.AccIdCogs : null);
            parameters.Add("@AccIdProduction", model.AccIdProduction > 0 ? model.AccIdProduction : null);
            parameters.Add("@AccIdConsumption", model.AccIdConsumption > 0 ? model.AccIdConsumption : null);
            parameters.Add("@AccIdExp", model.AccIdExp > 0 ? model.AccIdExp : null);
            parameters.Add("@AccIdDepreciation", model.AccIdDepreciation > 0 ? model.AccIdDepreciation : null);
            parameters.Add("@DefSalesTaxId", model.DefSalesTaxId > 0 ? model.DefSalesTaxId : null);
            parameters.Add("@DefSalesTaxIdReadonly", model.DefSalesTaxIdReadonly);
            parameters.Add("@DefPurchaseTaxId", model.DefPurchaseTaxId > 0 ? model.DefPurchaseTaxId : null);
            parameters.Add("@DefPurchaseTaxIdReadonly", model.DefPurchaseTaxIdReadonly);
            parameters.Add("@IsActive", model.IsActive);
            parameters.Add("@UserIdAdd", model.UserIdAdd);
            parameters.Add("@UserIdModify", model.UserIdModify);
            parameters.Add("@ReorderLevel", model.ReorderLevel);
            parameters.Add("@RackPosition", model.RackPosition);
            // The enum is cast to int so the column receives its numeric value.
            parameters.Add("@TrackingMethod", (int)model.TrackingMethod);
            parameters.Add("@DefaultExpiryDayCount", model.DefaultExpiryDayCount);
            parameters.Add("@DefaultBestBeforeDayCount", model.DefaultBestBeforeDayCount);
            parameters.Add("@DefaultAlertDayCount", model.DefaultAlertDayCount);
            parameters.Add("@RequiredPacking", model.RequiredPacking);
            parameters.Add("@RestockOnSaleReturn", model.RestockOnSaleReturn);
            parameters.Add("@AlwaysManualBatch", model.AlwaysManualBatch);

            // Only a value defined in CostingMethod is stored; null or an undefined number such as
            // (CostingMethod)99 becomes NULL. This value is what the UPDATE compares with <=> to
            // decide whether to reset CostingMethodFrom.
            int? costingMethod = model.CostingMethod is { } cm && Enum.IsDefined(typeof(CostingMethod), cm)
                ? (int)cm
                : null;
            parameters.Add("@CostingMethod", costingMethod);
            // The local server date with its time part at midnight. Only the UPDATE references
            // @Today; the INSERT does not set CostingMethodFrom.
            parameters.Add("@Today", DateTime.Today);

            // Kitchen/POS menu fields: POS group plus display names and image path;
            // a missing POS group and blank texts are stored as NULL.
            parameters.Add("@PosGroupId",
                model.PosGroupId is > 0 ? model.PosGroupId : null);
            // Whitespace-only text is stored as NULL and other text is trimmed, so "  Tea  " is
            // stored as "Tea". The same rule applies to the regional name and the image path
            // below.
            parameters.Add("@PosDisplayName",
                string.IsNullOrWhiteSpace(model.PosDisplayName) ? null : model.PosDisplayName.Trim());
            parameters.Add("@PosDisplayNameRegional",
                string.IsNullOrWhiteSpace(model.PosDisplayNameRegional) ? null : model.PosDisplayNameRegional.Trim());
            parameters.Add("@PosImagePath",
                string.IsNullOrWhiteSpace(model.PosImagePath) ? null : model.PosImagePath.Trim());

            return parameters;
        }

        /// <summary>
        /// Keeps TblItemUnit in sync with the item. Deleting and re-inserting the full set avoids the
        /// flag-swap problems a patch approach would have when the default-purchase/sales flags move.
        /// </summary>
        private async Task SyncItemUnitsAsync(IDbConnection cn, IDbTransaction transaction, Item model, bool isInsert)
        {
            // Only an update has existing rows to remove; the delete runs inside the caller's
            // transaction, so a failed re-insert restores them on rollback.
            if (!isInsert)
            {
                SqlQuery = "DELETE FROM `TblItemUnit` WHERE `ItemId` = @ItemId;";
                await cn.ExecuteAsync(SqlQuery, new { ItemId = model.ItemId }, transaction: transaction);
            }

            // Returning here on update leaves the item with no unit rows. After
            // ValidateAndOptimizeModelAsync the list holds at least the base row.
            if (model.Units == null || !model.Units.Any())
            {
                return;
            }

            foreach (var unit in model.Units)
            {
                // On insert the id only exists after the TblItem INSERT, so it is copied onto
                // every unit here before binding.
                unit.ItemId = model.ItemId;
            }

            // Id is not in the column list, so every re-inserted row gets a new Id. Dapper runs
            // this statement once per element of the list passed below.
            SqlQuery = @"
INSERT INTO `TblItemUnit`
(`ItemId`, `UnitId`, `Pack`, `BaseSellPrice`, `BarCode`, `IsBase`, `IsDefaultPurchase`, `IsDefaultSales`, `IsDefaultProduction`)
VALUES
(@ItemId, @UnitId, @Pack, @BaseSellPrice, @BarCode, @IsBase, @IsDefaultPurchase, @IsDefaultSales, @IsDefaultProduction);";

            // model.Units is List<ItemUnit>; ItemUnit is the table row so the whole list binds directly.
            await cn.ExecuteAsync(SqlQuery, model.Units, transaction: transaction);
        }

        /// <summary>
        /// Deletes only the TblItem row, in a single statement with no transaction or change log.
        /// Returns true when a row matched the id.
        /// </summary>
        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = "DELETE FROM `TblItem` WHERE `ItemId` = @ItemId;";
            return await ExecuteAsync(SqlQuery, new { ItemId = id }) > 0;
        }

        /// <summary>
        /// Selects only the listed columns; every other Item property, including SubCatId, the
        /// accounts and the taxes, keeps its default value in the results.
        /// </summary>
        public async Task<IEnumerable<Item>> GetActiveAsync()
        {
            SqlQuery = @"
SELECT
    `ItemId`, `TypeId`, `ItemCode`, `ItemPartNumber`, `ItemName`, `RegionalName`,
    `Description`, `BarCode`, `ItemBrand`, `ItemBrandModel`, `ItemBrandMakeYear`,
    `ItemCost`, `BaseSellPrice`, `CatId`, `BaseUnitId`, `HasMultiUnit`,
    `DefUnitPurchase`, `DefUnitSale`, `PreferedClientId`, `IsActive`,
    `ReorderLevel`, `RackPosition`, `TrackingMethod`
FROM `TblItem` WHERE `IsActive` = 1;";

            return await GetDataListAsync<Item>(SqlQuery);
        }

        /// <summary>
        /// Returns active and inactive items. The LEFT JOINs keep items whose category or type row
        /// is missing, with CatName or TypeName left null.
        /// </summary>
        public async Task<IEnumerable<Item>> GetAllAsync()
        {
            SqlQuery = @"
SELECT
    i.`ItemId`, i.`TypeId`, i.`ItemCode`, i.`ItemPartNumber`, i.`ItemName`, i.`RegionalName`,
    i.`Description`, i.`BarCode`, i.`ItemBrand`, i.`ItemBrandModel`, i.`ItemBrandMakeYear`,
    i.`ItemCost`, i.`BaseSellPrice`, i.`CatId`, i.`BaseUnitId`, i.`HasMultiUnit`,
    i.`DefUnitPurchase`, i.`DefUnitSale`, i.`PreferedClientId`, i.`IsActive`,
    i.`ReorderLevel`, i.`RackPosition`, i.`TrackingMethod`,
    ic.`Name` AS CatName, it.`TypeName` AS TypeName
FROM `TblItem` i
LEFT JOIN `TblItemCategory` ic ON i.`CatId` = ic.`Id`
LEFT JOIN `TblItemType` it ON i.`TypeId` = it.`Id`;";

            return await GetDataListAsync<Item>(SqlQuery);
        }

        /// <summary>
        /// Normalises input before querying. Blank search becomes null, which disables the text
        /// filter. A non-positive sub category becomes null. isActive maps to 1, 0 or no filter.
        /// skip is floored at 0 and take is clamped to 1..200. For example, take 500 becomes 200,
        /// take 0 becomes 1 and skip -5 becomes 0. The rows and the total are fetched by two
        /// queries with the same parameter object.
        /// </summary>
        public async Task<PagedResult<Item>> GetPageAsync(string? search, int? typeId, int? categoryId,
            bool? isActive, int skip, int take, int? subCategoryId = null)
        {
            var param = new
            {
                Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
                TypeId = typeId,
                CatId = categoryId,
                SubCatId = subCategoryId > 0 ? subCategoryId : null,
                IsActive = isActive == null ? (int?)null : (isActive.Value ? 1 : 0),
                Skip = Math.Max(0, skip),
                Take = Math.Clamp(take, 1, 200)
            };

            // ItemId breaks ties between equal names, which gives a stable order across pages.
            // GetPagePositionAsync relies on exactly these two sort keys.
            SqlQuery = @"
SELECT
    i.`ItemId`, i.`TypeId`, i.`ItemCode`, i.`ItemPartNumber`, i.`ItemName`, i.`RegionalName`,
    i.`BarCode`, i.`CatId`, i.`SubCatId`, i.`BaseUnitId`, i.`IsActive`,
    ic.`Name` AS CatName, sc.`Name` AS SubCatName, it.`TypeName` AS TypeName
FROM `TblItem` i
LEFT JOIN `TblItemCategory` ic ON i.`CatId` = ic.`Id`
LEFT JOIN `TblItemSubCategory` sc ON i.`SubCatId` = sc.`Id`
LEFT JOIN `TblItemType` it ON i.`TypeId` = it.`Id`
" + ItemPageWhere + @"
ORDER BY i.`ItemName` ASC, i.`ItemId` ASC
LIMIT @Take OFFSET @Skip;";

            List<Item> items = (await GetDataListAsync<Item>(SqlQuery, param)).ToList();

            // The count needs no joins because the filter reads only alias i. Skip and Take are
            // ignored here, so TotalCount is the full filtered total.
            SqlQuery = "SELECT COUNT(*) FROM `TblItem` i " + ItemPageWhere + ";";
            int totalCount = await ExecuteScalarAsync<int>(SqlQuery, param);

            return new PagedResult<Item>
            {
                Items = items,
                TotalCount = totalCount
            };
        }

        /// <summary>
        /// Zero-based row index of the item inside the page-filtered item list (same filters and order
        /// as <see cref="GetPageAsync"/>); -1 when it doesn't match those filters. Used to jump the
        /// listing straight to the item the user came back from editing.
        /// </summary>
        public async Task<int> GetPagePositionAsync(int itemId, string? search, int? typeId,
            int? categoryId, bool? isActive, int? subCategoryId = null)
        {
            // Builds the same filter parameters as GetPageAsync without Skip and Take, so both
            // methods see the same filtered set.
            var param = new
            {
                ItemId = itemId,
                Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
                TypeId = typeId,
                CatId = categoryId,
                SubCatId = subCategoryId > 0 ? subCategoryId : null,
                IsActive = isActive == null ? (int?)null : (isActive.Value ? 1 : 0)
            };

            // Returns -1 both when the item does not exist and when it exists but fails the
            // current filters.
            SqlQuery = "SELECT COUNT(*) FROM `TblItem` i " + ItemPageWhere + " AND i.`ItemId` = @ItemId;";
            if (await ExecuteScalarAsync<int>(SqlQuery, param) == 0)
            {
                return -1;
            }

            // Position = how many rows sort strictly ahead of it, using the exact ORDER BY keys of
            // GetPageAsync (ItemName ASC, ItemId ASC) so the count lines up 1:1 with the page index.
            SqlQuery = @"
SELECT COUNT(*)
FROM `TblItem` i
INNER JOIN `TblItem` s ON s.`ItemId` = @ItemId
" + ItemPageWhere + @"
  AND (i.`ItemName` < s.`ItemName` OR (i.`ItemName` = s.`ItemName` AND i.`ItemId` < s.`ItemId`));";

            return await ExecuteScalarAsync<int>(SqlQuery, param);
        }

        /// <summary>
        /// Pages the grid rows for bulk editing. It applies the same input normalisation and
        /// clamping as GetPageAsync but has no IsActive filter, so active and inactive items appear
        /// together.
        /// </summary>
        public async Task<PagedResult<ItemBulkEditRow>> GetBulkEditPageAsync(string? search, int? typeId, int? categoryId,
            int skip, int take, int? subCategoryId = null)
        {
            // This is its own filter fragment, separate from ItemPageWhere, so a change to one
            // does not carry over to the other.
            const string bulkEditWhere = @"
WHERE (@Search IS NULL OR i.`ItemName` LIKE CONCAT('%', @Search, '%') OR i.`RegionalName` LIKE CONCAT('%', @Search, '%') OR i.`ItemCode` LIKE CONCAT('%', @Search, '%')
       OR i.`BarCode` LIKE CONCAT('%', @Search, '%') OR i.`ItemPartNumber` LIKE CONCAT('%', @Search, '%')
       OR i.`RegionalName` LIKE CONCAT('%', @Search, '%'))
  AND (@TypeId IS NULL OR i.`TypeId` = @TypeId)
  AND (@CatId IS NULL OR i.`CatId` = @CatId)
  AND (@SubCatId IS NULL OR i.`SubCatId` = @SubCatId)";

            var param = new
            {
                Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(),
                TypeId = typeId,
                CatId = categoryId,
                SubCatId = subCategoryId > 0 ? subCategoryId : null,
                Skip = Math.Max(0, skip),
                Take = Math.Clamp(take, 1, 200)
            };

            // Selects only the columns the grid shows or edits, and adds the type name through a
            // LEFT JOIN. The ordering matches the item listing.
            SqlQuery = @"
SELECT i.`ItemId`, i.`ItemCode`, it.`TypeName`, i.`ItemName`, i.`RegionalName`, i.`ItemPartNumber`, i.`BarCode`,
       i.`CatId`, i.`SubCatId`, i.`ItemCost`, i.`BaseSellPrice`, i.`ReorderLevel`, i.`RackPosition`, i.`IsActive`
FROM `TblItem` i
LEFT JOIN `TblItemType` it ON i.`TypeId` = it.`Id`
" + bulkEditWhere + @"
ORDER BY i.`ItemName` ASC, i.`ItemId` ASC
LIMIT @Take OFFSET @Skip;";

            // Columns map to ItemBulkEditRow by name.
            List<ItemBulkEditRow> items = (await GetDataListAsync<ItemBulkEditRow>(SqlQuery, param)).ToList();

            // The count reuses the same fragment, so TotalCount counts exactly the rows the pages
            // walk through.
            SqlQuery = "SELECT COUNT(*) FROM `TblItem` i " + bulkEditWhere + ";";
            int totalCount = await ExecuteScalarAsync<int>(SqlQuery, param);

            return new PagedResult<ItemBulkEditRow>
            {
                Items = items,
                TotalCount = totalCount
            };
        }

        /// <summary>
        /// Single-cell update from the bulk-edit grid. The column (and therefore the SQL) is whitelisted,
        /// so no user input ever becomes SQL text — only the value and the item id are parameters.
        /// </summary>
        public async Task<bool> UpdateFieldAsync(ItemFieldUpdateRequest request)
        {
            // Requires a positive user id and the Modify right before the value is parsed or the
            // database is written.
            if (request.UserId <= 0)
            {
                throw new Exception("Invalid User!!!");
            }

            if (!await IsUserAuthorizeAsync(request.UserId, AppActivity.Items, RightType.Modify))
            {
                throw new Exception("User not authorized!!!");
            }

            // Blank input becomes null and anything else is trimmed, so every converter below sees
            // null for "nothing entered". The switch below maps the field name to a fixed column
            // and a typed value. Text fields pass through Required, money-like fields through
            // ParseMoney (blank becomes 0), CatId must parse to a positive int, and SubCatId that
            // is unparseable or not positive becomes null, which clears it. IsActive accepts only
            // "true" or "false", in any letter case, and stores 1 or 0. Any other field name
            // throws before a connection is opened.
            string? raw = string.IsNullOrWhiteSpace(request.Value) ? null : request.Value.Trim();

            (string column, object? value) change = request.Field switch
            {
                "ItemName" => ("ItemName", Required(250, true, "Name", raw)),
                "RegionalName" => ("RegionalName", Required(250, false, "Regional name", raw)),
                "ItemPartNumber" => ("ItemPartNumber", Required(100, false, "Part number", raw)),
                "BarCode" => ("BarCode", Required(100, false, "Barcode", raw)),
                "RackPosition" => ("RackPosition", Required(100, false, "Rack position", raw)),
                "ItemCost" => ("ItemCost", ParseMoney("Cost", raw)),
                "BaseSellPrice" => ("BaseSellPrice", ParseMoney("Sale price", raw)),
                "ReorderLevel" => ("ReorderLevel", ParseMoney("Reorder level", raw)),
                "CatId" => ("CatId", int.TryParse(raw, out int catId) && catId > 0
                    ? catId : throw new InvalidOperationException("Category is required.")),
                "SubCatId" => ("SubCatId", int.TryParse(raw, out int subCatId) && subCatId > 0 ? subCatId : null),
                "IsActive" => ("IsActive", bool.TryParse(raw, out bool active)
                    ? (active ? 1 : 0) : throw new InvalidOperationException("Invalid active value.")),
                _ => throw new InvalidOperationException($"'{request.Field}' cannot be changed here.")
            };

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }

            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // The new category must exist.
                if (change.column == "CatId")
                {
                    // The new category must exist. It is checked inside the transaction, so the
                    // update below and this check see the same data.
                    SqlQuery = "SELECT COUNT(*) FROM `TblItemCategory` WHERE `Id` = @Id;";
                    if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = change.value }, transaction: transaction) == 0)
                    {
                        throw new InvalidOperationException("Category not found.");
                    }
                }

                // Clearing the sub category (a null value) is always allowed. A new one must
                // belong to the category the item has at that moment. If the item id does not
                // exist the count is 0 and the same error is thrown.
                if (change.column == "SubCatId" && change.value != null)
                {
                    // A sub category belongs to a category; validate against the item's current row.
                    SqlQuery = @"
SELECT COUNT(*) FROM `TblItemSubCategory` s INNER JOIN `TblItem` i ON i.`ItemId` = @ItemId
WHERE s.`Id` = @Id AND s.`CatId` = i.`CatId`;";
                    if (await cn.ExecuteScalarAsync<int>(SqlQuery,
                            new { Id = change.value, request.ItemId }, transaction: transaction) == 0)
                    {
                        throw new InvalidOperationException(
                            "The sub category does not belong to the item's category.");
                    }
                }

                // Snapshot before write so the timeline captures old -> new values.
                List<KeyValuePair<string, string>> before =
                    await ItemChangeLog.SnapshotAsync(cn, transaction, request.ItemId);

                // change.column is always one of the literal names written in the switch, never
                // request.Field itself. UserIdModify is stamped with the editing user on every
                // cell change.
                SqlQuery = $"UPDATE `TblItem` SET `{change.column}` = @Value, `UserIdModify` = @UserId WHERE `ItemId` = @ItemId;";

                int rows = await cn.ExecuteAsync(SqlQuery,
                    new { Value = change.value, UserId = request.UserId, ItemId = request.ItemId },
                    transaction: transaction);

                // Zero affected rows makes the whole operation fail, and the catch block then
                // rolls back the transaction.
                if (rows == 0)
                {
                    throw new InvalidOperationException("Item not found.");
                }

                // Changing the category can leave a sub category from the old category attached; the
                // item belongs to the new category only, so drop a stale sub category.
                if (change.column == "CatId")
                {
                    // Runs after the CatId update, so i.CatId already holds the new category.
                    // Example: an item moved to category 4 that keeps sub category 9, which
                    // belongs to category 2, has SubCatId set to NULL. The LEFT JOIN also clears a
                    // SubCatId that points to no existing row (s.CatId IS NULL).
                    SqlQuery = @"
UPDATE `TblItem` i LEFT JOIN `TblItemSubCategory` s ON s.`Id` = i.`SubCatId`
SET i.`SubCatId` = NULL
WHERE i.`ItemId` = @ItemId AND i.`SubCatId` IS NOT NULL AND (s.`CatId` IS NULL OR s.`CatId` <> i.`CatId`);";

                    await cn.ExecuteAsync(SqlQuery, new { request.ItemId }, transaction: transaction);
                }

                // The base unit price lives on TblItemUnit as well as TblItem (the editor reads the unit
                // rows); a grid price change has to keep both in step.
                if (change.column == "BaseSellPrice")
                {
                    // Only the unit row flagged IsBase receives the new price; prices on the other
                    // unit rows stay as they were.
                    SqlQuery = "UPDATE `TblItemUnit` SET `BaseSellPrice` = @Value WHERE `ItemId` = @ItemId AND `IsBase` = 1;";
                    await cn.ExecuteAsync(SqlQuery, new { Value = change.value, request.ItemId }, transaction: transaction);
                }

                // One timeline row measured against a snapshot taken before the write, so every column
                // a single update touches (e.g. BaseSellPrice + its base unit row) folds into one event.
                await ItemChangeLog.LogChangesAsync(cn, transaction, request.ItemId, before, request.UserId, "Bulk edit");

                transaction.Commit();
                // Success is always true; every failure path throws instead of returning false.
                return true;
            }
            catch (Exception ex)
            {
                // Rolls back every write made in this transaction and rethrows as a plain
                // Exception that carries the original message and inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Optional positive money/number field: blank -> 0, unparseable or negative -> error.
        /// </summary>
        private static decimal ParseMoney(string label, string? raw)
        {
            // Blank input stores 0 rather than NULL for cost, sale price and reorder level.
            if (raw == null)
            {
                return 0m;
            }

            // Invariant culture means "." is the decimal point, and NumberStyles.Number allows a
            // sign, spaces and group separators. For example, "1,234.50" parses as 1234.50.
            if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
            {
                throw new InvalidOperationException($"{label} must be a number.");
            }

            // Zero passes this check; only values below zero are rejected.
            if (value < 0)
            {
                throw new InvalidOperationException($"{label} cannot be negative.");
            }

            // Rounds to four decimals using decimal.Round's default to-even rule. For example,
            // 1.23455 becomes 1.2346 and 1.23445 becomes 1.2344.
            return decimal.Round(value, 4);
        }

        /// <summary>
        /// Text field with the same limits as the editor: blank -> NULL (clears) unless required, over the
        /// column length -> error, otherwise the (already trimmed) value.
        /// </summary>
        private static string? Required(int maxLength, bool required, string label, string? raw)
        {
            // Input arrives already trimmed, with blanks turned to null, so null is the only
            // "empty" case checked here.
            if (required && raw == null)
            {
                throw new InvalidOperationException($"{label} is required.");
            }
            // The limit counts UTF-16 characters. For example, a 251-character name fails against
            // the 250 limit.
            if (raw != null && raw.Length > maxLength)
            {
                throw new InvalidOperationException($"{label} can be at most {maxLength} characters.");
            }

            // A null return for an optional field writes NULL and clears the column.
            return raw;
        }

        public async Task<Item?> GetByIdAsync(int id)
        {
            // The INNER JOINs mean that an item whose category, type, base unit or either default
            // unit row is missing is not found at all. The LEFT JOIN on TblItemUnit yields one
            // result row per unit. The select order must match the map's type arguments: item,
            // income account, asset account, COGS account, sales tax, purchase tax and unit, each
            // starting at an Id column named in splitOn.
            SqlQuery = @"
        SELECT 
            i.*,
            c.`Name` AS CatName,
            sc.`Name` AS SubCatName,
            t.`TypeName` AS TypeName,
            cl.`ClientName` AS PreferedClientName, 
            u.`Code` AS BaseUnitCode, 
            up.`Code` AS DefUnitPurchaseCode, 
            us.`Code` AS DefUnitSaleCode, 
            ai.`Id`, ai.`AccName`, ai.`AccNumber`, 
            aa.`Id`, aa.`AccName`, aa.`AccNumber`, 
            ac.`Id`, ac.`AccName`, ac.`AccNumber`, 
            st.`Id`, st.`Name`, 
            pt.`Id`, pt.`Name`, 
            iu.*, 
            iun.`Name` AS UnitName
        FROM `TblItem` i
        INNER JOIN `TblItemCategory` c ON i.`CatId` = c.`Id`
        LEFT JOIN `TblItemSubCategory` sc ON i.`SubCatId` = sc.`Id`
        INNER JOIN `TblItemType` t ON i.`TypeId` = t.`Id`
        INNER JOIN `TblUnits` u ON i.`BaseUnitId` = u.`Id`
        INNER JOIN `TblUnits` up ON i.`DefUnitPurchase` = up.`Id`
        INNER JOIN `TblUnits` us ON i.`DefUnitSale` = us.`Id`
        LEFT JOIN `TblClient` cl ON i.`PreferedClientId` = cl.`Id`
        LEFT JOIN `TblAccount` ai ON i.`AccIdIncome` = ai.`Id`
        LEFT JOIN `TblAccount` aa ON i.`AccIdAsset` = aa.`Id`
        LEFT JOIN `TblAccount` ac ON i.`AccIdCogs` = ac.`Id`
        LEFT JOIN `TblTaxTemplate` st ON i.`DefSalesTaxId` = st.`Id`
        LEFT JOIN `TblTaxTemplate` pt ON i.`DefPurchaseTaxId` = pt.`Id`
        LEFT JOIN `TblItemUnit` iu ON i.`ItemId` = iu.`ItemId`
        LEFT JOIN `TblUnits` iun ON iu.`UnitId` = iun.`Id`
        WHERE i.`ItemId` = @ItemId;";

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }

            // Captured by the map callback; it stays null when no row matches, and the method then
            // returns null.
            Item? masterItem = null;

            // Dapper calls the callback once per joined row, one per unit, and the returned list
            // is discarded. The result is built up in masterItem instead.
            await cn.QueryAsync<Item, Account, Account, Account, TaxTemplate, TaxTemplate, ItemUnit, Item>(
                SqlQuery,
                (item, incomeAcc, assetAcc, cogsAcc, salesTax, purchaseTax, itemUnit) =>
                {
                    // The first row supplies the item plus its accounts and taxes, which are the
                    // same on every row. Later rows contribute only their unit.
                    if (masterItem == null)
                    {
                        masterItem = item;
                        masterItem.AccountIncome = incomeAcc;
                        masterItem.AccountAsset = assetAcc;
                        masterItem.AccountCogs = cogsAcc;
                        masterItem.DefSalesTax = salesTax;
                        masterItem.DefaultPurchaseTax = purchaseTax;
                        masterItem.Units = new List<ItemUnit>();
                    }

                    // The first row always sets Units, so this only applies if the list is set to
                    // null between calls.
                    if (masterItem.Units == null)
                    {
                        masterItem.Units = new List<ItemUnit>();
                    }

                    // Populate units
                    if (itemUnit != null && itemUnit.Id > 0 && !masterItem.Units.Any(u => u.Id == itemUnit.Id))
                    {
                        masterItem.Units.Add(itemUnit);
                    }

                    return item;
                },
                new { ItemId = id },
                splitOn: "Id,Id,Id,Id,Id,Id"); // Explicitly maps the joined table primary keys

            // Item-level price-list entries: every active price list that carries this item, one row
            // per (price list, unit) pair, queried separately from the mapping above. The effective
            // price is resolved here from the entry mode.
            if (masterItem != null)
            {
                // Only active price lists are included. MasterPrice is the matching unit row's
                // price when the item has a TblItemUnit row for that unit, and the item's base
                // sell price otherwise. The INNER JOIN on TblUnits drops entries whose unit row is
                // missing.
                SqlQuery = @"
SELECT
    pd.`PriceListId`,
    pm.`PriceListName`,
    pd.`Mode`,
    pd.`ManualPrice`,
    pd.`PercentValue`,
    COALESCE(iu.`BaseSellPrice`, i.`BaseSellPrice`) AS MasterPrice,
    pd.`UnitId`,
    u.`Code` AS UnitCode,
    pm.`DifferenceAsDiscount`
FROM `TblPriceListDtl` pd
INNER JOIN `TblPriceListMas` pm ON pd.`PriceListId` = pm.`Id`
INNER JOIN `TblItem` i ON pd.`ItemId` = i.`ItemId`
INNER JOIN `TblUnits` u ON pd.`UnitId` = u.`Id`
LEFT JOIN `TblItemUnit` iu ON pd.`ItemId` = iu.`ItemId` AND pd.`UnitId` = iu.`UnitId`
WHERE pd.`ItemId` = @ItemId AND pm.`IsActive` = 1
ORDER BY pm.`PriceListName`, pd.`UnitId`;";

                // Dapper maps value-tuple results by position, so the tuple's element order must
                // follow the SELECT column order.
                var rows = await GetDataListAsync<(int PriceListId, string PriceListName, PriceEntryMode Mode,
                    decimal ManualPrice, decimal PercentValue, decimal MasterPrice, int UnitId, string UnitCode,
                    bool DifferenceAsDiscount)>(SqlQuery, new { masterItem.ItemId });

                // Manual mode uses the stored price. Any other mode takes PercentValue percent of
                // MasterPrice, rounded to two decimals. For example, MasterPrice 12.50 at 90
                // percent gives 11.25.
                masterItem.PriceListEntries = rows.Select(r =>
                {
                    // Manual follows the stored price; Percent derives from the item's effective master price.
                    decimal effective = r.Mode == PriceEntryMode.Manual
                        ? r.ManualPrice
                        : Math.Round(r.MasterPrice * (r.PercentValue / 100m), 2);
                    return new ItemPriceListEntry
                    {
                        PriceListId = r.PriceListId,
                        PriceListName = r.PriceListName,
                        EffectivePrice = effective,
                        UnitId = r.UnitId,
                        UnitCode = r.UnitCode,
                        MasterPrice = r.MasterPrice,
                        DifferenceAsDiscount = r.DifferenceAsDiscount
                    };
                }).ToList();

                // Kitchen/POS menu fields.
                await PosItemData.LoadAsync(cn, masterItem);
            }

            // Null means no item matched the id under the required joins.
            return masterItem;
        }

        /// <summary>
        /// A single statement with no transaction or change log; returns true when a row matched.
        /// </summary>
        public async Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            SqlQuery = "UPDATE `TblItem` SET `IsActive` = @IsActive WHERE `ItemId` = @ItemId;";
            return await ExecuteAsync(SqlQuery, new { ItemId = id, IsActive = isActive ? 1 : 0 }) > 0;
        }

        // --- Validation ---

        public async Task<bool> ValidateAndOptimizeModelAsync(Item model)
        {
            // Validates the model and also changes it. It sets SubCatId to null when not positive,
            // clears fields that do not apply to recipes and modifier options, replaces the base
            // unit row and sets the default units and HasMultiUnit. Callers must therefore run it
            // before BuildItemParams and SyncItemUnitsAsync.
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model), "Invalid model");
            }

            // Whitespace-only codes and names count as missing.
            if (string.IsNullOrWhiteSpace(model.ItemCode))
            {
                throw new InvalidOperationException("Code is required.");
            }

            if (string.IsNullOrWhiteSpace(model.ItemName))
            {
                throw new InvalidOperationException("Name is required.");
            }

            if (model.TypeId <= 0)
            {
                throw new InvalidOperationException("Type is required.");
            }

            if (model.CatId <= 0)
            {
                throw new InvalidOperationException("Category is required.");
            }

            // ExecuteScalarAsync<int?> returns null when the sub category id has no row, which
            // separates "not found" from "wrong category".
            if (model.SubCatId > 0)
            {
                // The sub category must exist and belong to this category.
                SqlQuery = "SELECT `CatId` FROM `TblItemSubCategory` WHERE `Id` = @Id;";
                int? subCatParentId = await ExecuteScalarAsync<int?>(SqlQuery, new { Id = model.SubCatId });
                if (subCatParentId == null)
                {
                    throw new InvalidOperationException("Sub category not found.");
                }

                if (subCatParentId != model.CatId)
                {
                    throw new InvalidOperationException("The sub category does not belong to the selected category.");
                }
            }
            else
            {
                // Normalises 0 or a negative value to null, so the parameter builder and the
                // stored row agree.
                model.SubCatId = null;
            }

            if (model.BaseUnitId <= 0)
            {
                throw new InvalidOperationException("Base Unit ID is invalid.");
            }

            // The unit must exist as well as the id being positive; the loaded unit's Id is used
            // for the base row below.
            Unit? baseUnit = await _unitRepo.GetByIdAsync(model.BaseUnitId);
            if (baseUnit == null)
            {
                throw new InvalidOperationException("Base Unit is required.");
            }

            // 2. Configure required fields based on TypeId (with exact exceptions)
            switch (model.TypeId)
            {
                // Product, Service and Voucher need an income account and a sales tax. Product and
                // Voucher also need asset and COGS accounts and a purchase tax. Types outside the
                // cases below have no account or tax requirements.
                case ItemTypeValues.Product:
                case ItemTypeValues.Service:
                case ItemTypeValues.Voucher: // Product, Service, Voucher
                    if (model.AccIdIncome <= 0) throw new InvalidOperationException("Income account is required.");
                    if (model.DefSalesTaxId <= 0) throw new InvalidOperationException("Sales tax is required.");

                    if (model.TypeId == ItemTypeValues.Product || model.TypeId == ItemTypeValues.Voucher) // Product, Voucher
                    {
                        if (model.AccIdAsset <= 0) throw new InvalidOperationException("Asset account is required.");
                        if (model.AccIdCogs <= 0) throw new InvalidOperationException("Cogs account is required.");
                        if (model.DefPurchaseTaxId <= 0) throw new InvalidOperationException("Purchase tax is required.");
                    }
                    break;

                // These types need income, COGS and sales tax. Their asset account and purchase
                // tax are set to 0, which the parameter builder stores as NULL, tracking is turned
                // off, and the units are emptied so that only the base row is added back below.
                case ItemTypeValues.Recipe:
                case ItemTypeValues.ModifierOption: // Recipe, ModifierOption (no production)
                    if (model.AccIdIncome <= 0) throw new InvalidOperationException("Income account is required.");
                    if (model.AccIdCogs <= 0) throw new InvalidOperationException("Cogs account is required.");
                    if (model.DefSalesTaxId <= 0) throw new InvalidOperationException("Sales tax is required.");

                    // Clear items not applicable
                    model.AccIdAsset = 0;
                    model.DefPurchaseTaxId = 0;
                    model.TrackingMethod = InventoryTrackingMethod.None;
                    model.Units?.Clear();

                    if (model.TypeId == ItemTypeValues.Recipe) // Recipe (kitchen/POS menu dish)
                    {
                        // NormalizePortions runs first; then the portion marked as default, if
                        // any, sets BaseSellPrice, which in turn becomes the base unit row's price
                        // below.
                        PosItemData.NormalizePortions(model);
                        var defaultPortion = model.Portions?.FirstOrDefault(x => x.IsDefault);
                        if (defaultPortion != null)
                        {
                            model.BaseSellPrice = defaultPortion.Price;
                        }
                    }
                    break;

                // Fixed-asset items are refused outright when the tenant's FixedAssetsEnabled flag
                // is off, before the asset category is checked.
                case ItemTypeValues.FixedAsset: // Fixed Assets
                    if (!tenantContext.FixedAssetsEnabled)
                    {
                        throw new InvalidOperationException("Fixed Assets is not included in your subscription plan.");
                    }

                    if (model.AssetCategoryId is null or <= 0)
                    {
                        throw new InvalidOperationException("Asset category is required for a Fixed Asset item.");
                    }
                    break;
            }

            // The existing base row is dropped and rebuilt from BaseUnitId and BaseSellPrice, so a
            // changed base unit or price never leaves a stale base row. Rows with pack 0 or 1 are
            // dropped as well. Example: kg (base), box with pack 12 and bag with pack 1 become box
            // with pack 12 plus a new kg base row.
            model.Units ??= new List<ItemUnit>();

            // 3. Handle ItemUnit (Multi-UOM)
            // Remove base rows, rows without a unit and rows with a pack of zero or one
            model.Units.RemoveAll(x => x.IsBase || x.UnitId <= 0 || x.Pack == 0 || x.Pack == 1);

            // Add the master item's BaseUnit as IsBase = true (ID = 0 for new)
            model.Units.Add(new ItemUnit
            {
                UnitId = baseUnit.Id,
                IsBase = true,
                Pack = 1, // Base unit always has a pack of 1
                BaseSellPrice = model.BaseSellPrice
            });

            // Update Master fields related to Units
            ItemUnit? defSaleUnit = model.Units.FirstOrDefault(x => x.IsDefaultSales);
            // The first row flagged as default sales, in list order, wins. The appended base row
            // is never flagged, so with no flag the item's base unit is used.
            if (defSaleUnit != null) model.DefUnitSale = defSaleUnit.UnitId;
            else model.DefUnitSale = model.BaseUnitId;

            // The purchase default follows the same rule: the first flagged row wins, otherwise
            // the base unit is used.
            ItemUnit? defPurchaseUnit = model.Units.FirstOrDefault(x => x.IsDefaultPurchase);
            if (defPurchaseUnit != null) model.DefUnitPurchase = defPurchaseUnit.UnitId;
            else model.DefUnitPurchase = model.BaseUnitId;

            // More than one row means at least one extra unit besides the base row.
            model.HasMultiUnit = model.Units.Count > 1;

            // 4. Authorization Checks
            if (model.ItemId < 1)
            {
                // A new item (ItemId < 1) needs an adding user; an existing one needs a modifying
                // user.
                if (model.UserIdAdd < 1)
                {
                    throw new InvalidOperationException("Invalid User!!!");
                }
            }
            else
            {
                if (model.UserIdModify < 1)
                {
                    throw new InvalidOperationException("Invalid User!!!");
                }
            }

            // Always returns true; every failure is reported as an exception.
            return true;
        }

        public async Task<IEnumerable<Item>> SearchAsync(string searchQuery, int limit, int[]? itemTypes = null)
        {
            // A null or empty type array means no type filter.
            bool hasTypeFilter = itemTypes is { Length: > 0 };

            // Blank input returns the first active items in alphabetical order, up to limit.
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                // Show local default items (Top values)
                string defaultSql = @"
SELECT TblItem.*, it.`TypeName`, ic.`Name` AS CatName
FROM `TblItem`
LEFT JOIN `TblItemType` it ON TblItem.`TypeId` = it.`Id`
LEFT JOIN `TblItemCategory` ic ON TblItem.`CatId` = ic.`Id`
WHERE TblItem.`IsActive` = 1
  AND (@HasTypeFilter = 0 OR TblItem.`TypeId` IN @ItemTypes)
  AND (@HasTypeFilter = 1 OR TblItem.`TypeId` NOT IN (5, 6))
ORDER BY TblItem.`ItemName` ASC
LIMIT @Limit;";
                return await GetDataListAsync<Item>(defaultSql, new { HasTypeFilter = hasTypeFilter ? 1 : 0, ItemTypes = hasTypeFilter ? itemTypes : new[] { 0 }, Limit = limit });
            }

            // Split space-separated words; each word must match one of the searched columns
            List<string> words = searchQuery.Split([' ', '%'], StringSplitOptions.RemoveEmptyEntries).Take(8).ToList();

            var parameters = new DynamicParameters();
            parameters.Add("HasTypeFilter", hasTypeFilter ? 1 : 0);
            parameters.Add("ItemTypes", hasTypeFilter ? itemTypes : new[] { 0 });
            parameters.Add("Limit", limit);
            // Exact and Starts use the whole trimmed query, not the separate words, and are used
            // only for ranking.
            parameters.Add("Exact", searchQuery.Trim());
            parameters.Add("Starts", searchQuery.Trim() + "%");

            List<string> conditions = new List<string>();

            // Each word becomes its own parameter W0, W1 and so on, and the conditions are
            // combined with AND. Every word must match at least one of the six columns, though
            // different words may match different columns. Only these parameter names are written
            // into the SQL text.
            for (int i = 0; i < words.Count; i++)
            {
                string paramName = $"W{i}";
                parameters.Add(paramName, $"%{words[i]}%");
                conditions.Add($@"(TblItem.`ItemCode` LIKE @{paramName}
        OR TblItem.`ItemName` LIKE @{paramName}
        OR TblItem.`RegionalName` LIKE @{paramName}
        OR TblItem.`BarCode` LIKE @{paramName}
        OR TblItem.`ItemPartNumber` LIKE @{paramName}
        OR TblItem.`Description` LIKE @{paramName})");
            }

            // Reached when the query contains only separators, for example "%%", which leaves no
            // words; any active item in the type scope then matches.
            if (conditions.Count == 0)
            {
                conditions.Add("1 = 1"); // Fallback
            }

            // Ranks an exact code or barcode match first, then a code or name that starts with the
            // query, then everything else, with ties sorted by name.
            string searchSql = $@"
SELECT TblItem.*, it.`TypeName`, ic.`Name` AS CatName
FROM `TblItem`
LEFT JOIN `TblItemType` it ON TblItem.`TypeId` = it.`Id`
LEFT JOIN `TblItemCategory` ic ON TblItem.`CatId` = ic.`Id`
WHERE TblItem.`IsActive` = 1
  AND (@HasTypeFilter = 0 OR TblItem.`TypeId` IN @ItemTypes)
  AND (@HasTypeFilter = 1 OR TblItem.`TypeId` NOT IN (5, 6))
  AND {string.Join("\n  AND ", conditions)}
ORDER BY CASE
           WHEN TblItem.`ItemCode` = @Exact OR TblItem.`BarCode` = @Exact THEN 0
           WHEN TblItem.`ItemCode` LIKE @Starts OR TblItem.`ItemName` LIKE @Starts THEN 1
           ELSE 2
         END,
         TblItem.`ItemName` ASC
LIMIT @Limit;";

            return await GetDataListAsync<Item>(searchSql, parameters);
        }

        /// <summary>
        /// On-hand per item in one warehouse is the sum of the ledger rows, where Flow 1 adds
        /// BaseQty, Flow -1 subtracts it and any other flow adds 0. Only active items of types 2
        /// and 3 with a positive total are returned. The ledger rows are not filtered by
        /// StockStatus here.
        /// </summary>
        public async Task<IEnumerable<Item>> SearchWithStockAsyncOld(int warehouseId, string searchQuery, int limit)
        {
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                SqlQuery = @"
SELECT i.*, it.`TypeName`, ic.`Name` AS CatName, COALESCE(sl.`OnHand`, 0) AS QtyInHand
FROM `TblItem` i
LEFT JOIN `TblItemType` it ON i.`TypeId` = it.`Id`
LEFT JOIN `TblItemCategory` ic ON i.`CatId` = ic.`Id`
LEFT JOIN (
    SELECT `ItemId`, SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END) AS OnHand
    FROM `TblStockLedger` WHERE `WarehouseId` = @WarehouseId GROUP BY `ItemId`
) sl ON sl.`ItemId` = i.`ItemId`
WHERE i.`IsActive` = 1 AND i.`TypeId` IN (2, 3) AND COALESCE(sl.`OnHand`, 0) > 0
ORDER BY i.`ItemName` ASC
LIMIT @Limit;";
                return await GetDataListAsync<Item>(SqlQuery, new { WarehouseId = warehouseId, Limit = limit });
            }

            // The whole query is used as one substring across code, name, regional name and
            // barcode; it is not split into words.
            string searchText = $"%{searchQuery}%";
            SqlQuery = @"
SELECT i.*, it.`TypeName`, ic.`Name` AS CatName, COALESCE(sl.`OnHand`, 0) AS QtyInHand
FROM `TblItem` i
LEFT JOIN `TblItemType` it ON i.`TypeId` = it.`Id`
LEFT JOIN `TblItemCategory` ic ON i.`CatId` = ic.`Id`
LEFT JOIN (
    SELECT `ItemId`, SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END) AS OnHand
    FROM `TblStockLedger` WHERE `WarehouseId` = @WarehouseId GROUP BY `ItemId`
) sl ON sl.`ItemId` = i.`ItemId`
WHERE i.`IsActive` = 1 AND i.`TypeId` IN (2, 3) AND COALESCE(sl.`OnHand`, 0) > 0
  AND (i.`ItemCode` LIKE @SearchText OR i.`ItemName` LIKE @SearchText OR i.`RegionalName` LIKE @SearchText OR i.`BarCode` LIKE @SearchText)
ORDER BY i.`ItemName` ASC
LIMIT @Limit;";
            return await GetDataListAsync<Item>(SqlQuery, new { WarehouseId = warehouseId, SearchText = searchText, Limit = limit });
        }

        /// <summary>
        /// Works like SearchWithStockAsyncOld, except that only ledger rows with StockStatus = 1
        /// count toward on-hand. Example: +10 received and -3 issued, both with status 1, give 7
        /// and the item is listed.
        /// </summary>
        public async Task<IEnumerable<Item>> SearchWithStockAsync(int warehouseId, string searchQuery, int limit)
        {
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                SqlQuery = @"
SELECT i.*, it.`TypeName`, ic.`Name` AS CatName, COALESCE(sl.`OnHand`, 0) AS QtyInHand
FROM `TblItem` i
LEFT JOIN `TblItemType` it ON i.`TypeId` = it.`Id`
LEFT JOIN `TblItemCategory` ic ON i.`CatId` = ic.`Id`
LEFT JOIN (
    SELECT `ItemId`, SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END) AS OnHand
    FROM `TblStockLedger` WHERE `WarehouseId` = @WarehouseId AND `StockStatus` = 1 GROUP BY `ItemId`
) sl ON sl.`ItemId` = i.`ItemId`
WHERE i.`IsActive` = 1 AND i.`TypeId` IN (2, 3) AND COALESCE(sl.`OnHand`, 0) > 0
ORDER BY i.`ItemName` ASC
LIMIT @Limit;";
                return await GetDataListAsync<Item>(SqlQuery, new { WarehouseId = warehouseId, Limit = limit });
            }

            // The raw query is wrapped in '%' as a single substring and matched against four
            // columns, not split into words.
            string searchText = $"%{searchQuery}%";
            SqlQuery = @"
SELECT i.*, it.`TypeName`, ic.`Name` AS CatName, COALESCE(sl.`OnHand`, 0) AS QtyInHand
FROM `TblItem` i
LEFT JOIN `TblItemType` it ON i.`TypeId` = it.`Id`
LEFT JOIN `TblItemCategory` ic ON i.`CatId` = ic.`Id`
LEFT JOIN (
    SELECT `ItemId`, SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END) AS OnHand
    FROM `TblStockLedger` WHERE `WarehouseId` = @WarehouseId AND `StockStatus` = 1 GROUP BY `ItemId`
) sl ON sl.`ItemId` = i.`ItemId`
WHERE i.`IsActive` = 1 AND i.`TypeId` IN (2, 3) AND COALESCE(sl.`OnHand`, 0) > 0
  AND (i.`ItemCode` LIKE @SearchText OR i.`ItemName` LIKE @SearchText OR i.`RegionalName` LIKE @SearchText OR i.`BarCode` LIKE @SearchText)
ORDER BY i.`ItemName` ASC
LIMIT @Limit;";
            return await GetDataListAsync<Item>(SqlQuery, new { WarehouseId = warehouseId, SearchText = searchText, Limit = limit });
        }

        public async Task<string?> GetNextItemCodeAsync(int categoryId)
        {
            // A non-positive category gets no suggestion.
            if (categoryId <= 0)
            {
                return null;
            }

            // Codes are ordered newest first by ItemId, so the first code that has a trailing
            // number decides the prefix.
            SqlQuery = "SELECT `ItemCode` FROM `TblItem` WHERE `CatId` = @CatId ORDER BY `ItemId` DESC;";
            List<string> codes = (await GetDataListAsync<string>(SqlQuery, new { CatId = categoryId }))
                .Where(c => !string.IsNullOrWhiteSpace(c)).ToList();

            // Established scheme: <category code><zero-padded number>. Infer the category prefix from
            // the category's most recent code, then take the highest number under that same prefix —
            // not just the latest code in the category, which would derail the sequence as soon as an
            // odd-named item enters the category.
            (string Prefix, string Digits)? latest = codes.Select(Split).FirstOrDefault(s => s.HasValue);
            // Null when no code in the category ends in digits. The prefix may be empty; for
            // example, "00123" has prefix "" and digits "00123".
            if (latest == null || latest.Value.Prefix == null)
            {
                return null;
            }

            // Always contains the latest code itself, so Max below never runs on an empty list.
            // Prefixes are compared without regard to case, and the candidate keeps the latest
            // code's casing.
            List<(string Prefix, string Digits)> matching = codes.Select(Split)
                .Where(s => s.HasValue && string.Equals(s.Value.Prefix, latest.Value.Prefix, StringComparison.OrdinalIgnoreCase))
                .Select(s => s!.Value)
                .ToList();

            // Example: TEA0009, TEA0010 and tea12 share prefix TEA. The width is 4 and the highest
            // number is 12, so the first candidate is TEA0013.
            int width = matching.Max(s => s.Digits.Length);
            // A digit run too long for a long counts as 0 when picking the highest number.
            long next = matching.Max(s => long.TryParse(s.Digits, out long n) ? n : 0) + 1;

            // The generated candidate must not already exist, or the next save would reject it.
            // Walk forward past anything that already exists (hand-entered codes can leave gaps in the pattern).
            for (int attempt = 0; attempt < 1000; attempt++, next++)
            {
                // PadLeft never truncates, so a number wider than width simply lengthens the code;
                // for example, width 3 and number 1000 give "1000".
                string candidate = latest.Value.Prefix + next.ToString().PadLeft(width, '0');
                // Stops once the candidate is longer than 50 characters instead of producing a
                // code that does not fit the column.
                if (candidate.Length > 50)
                {
                    return null; // would exceed the column
                }

                // Uniqueness is checked against item codes in every category, one query per
                // attempt, for up to 1000 attempts.
                SqlQuery = "SELECT COUNT(*) FROM `TblItem` WHERE `ItemCode` = @Code;";
                if (await ExecuteScalarAsync<int>(SqlQuery, new { Code = candidate }) == 0)
                {
                    return candidate;
                }
            }

            return null; // couldn't find a free number within a reasonable range — leave it blank
        }

        /// <summary>Splits a code into prefix + trailing digits; null when the code has no trailing number.</summary>
        internal static (string Prefix, string Digits)? Split(string code)
        {
            // The input is trimmed first. The lazy prefix lets the digit group take the whole
            // trailing run of digits. Example: "X7Y08" splits into "X7Y" and "08", while "AB-12X"
            // has no trailing digits and returns null.
            Match m = Regex.Match(code.Trim(), @"^(.*?)(\d+)$");
            return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : null;
        }

        public async Task<List<int>> GetManualBatchItemIdsAsync(IEnumerable<int> itemIds)
        {
            // Non-positive ids are dropped and duplicates removed before querying.
            List<int> distinctIds = itemIds.Where(i => i > 0).Distinct().ToList();
            if (!distinctIds.Any())
            {
                return new List<int>(); // empty-list guard: Dapper `IN @Ids` never gets an empty collection
            }

            // Returns the subset of the given ids whose items have AlwaysManualBatch set; ids with
            // no matching item are simply absent.
            SqlQuery = "SELECT `ItemId` FROM `TblItem` WHERE `AlwaysManualBatch` = 1 AND `ItemId` IN @Ids;";
            return (await GetDataListAsync<int>(SqlQuery, new { Ids = distinctIds })).ToList();
        }

        public async Task<List<ItemUnit>> GetItemUnitsAsync(int itemId)
        {
            // The base unit comes first, then the other units by name. The LEFT JOIN keeps rows
            // whose unit record is missing, with a null code and name. Barcode and the default
            // flags are not selected, so they keep their default values.
            SqlQuery = @"
SELECT tu.`Id`, tu.`ItemId`, tu.`UnitId`, tu.`Pack`, tu.`IsBase`, tu.`BaseSellPrice`,
       u.`Code` AS UnitCode, u.`Name` AS UnitName
FROM `TblItemUnit` tu
LEFT JOIN `TblUnits` u ON tu.`UnitId` = u.`Id`
WHERE tu.`ItemId` = @ItemId
ORDER BY tu.`IsBase` DESC, u.`Name` ASC;";
            return (await GetDataListAsync<ItemUnit>(SqlQuery, new { ItemId = itemId })).ToList();
        }

        public async Task<List<BatchAllocation>> GetAvailableBatchesAsyncOld(int itemId, int warehouseId)
        {
            // Remaining quantity is computed per batch with the same Flow rule as the stock
            // search. Because the dates are part of the grouping, one batch number with differing
            // dates yields separate rows. Only positive remainders are returned. ExpiryDate sorts
            // ascending, and MySQL places NULL expiry dates first. StockStatus is not filtered
            // here.
            SqlQuery = @"
SELECT `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`,
       SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END) AS RemainingQty
FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `BatchNumber` IS NOT NULL
GROUP BY `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`
HAVING RemainingQty > 0
ORDER BY `ExpiryDate` ASC;";
            return (await GetDataListAsync<BatchAllocation>(SqlQuery, new { ItemId = itemId, WarehouseId = warehouseId })).ToList();
        }

        public async Task<List<BatchAllocation>> GetAvailableBatchesAsync(int itemId, int warehouseId)
        {
            // The same per-batch remainder, counting only ledger rows with StockStatus = 1.
            SqlQuery = @"
SELECT `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`,
       SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END) AS RemainingQty
FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `BatchNumber` IS NOT NULL AND `StockStatus` = 1
GROUP BY `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`
HAVING RemainingQty > 0
ORDER BY `ExpiryDate` ASC;";
            return (await GetDataListAsync<BatchAllocation>(SqlQuery, new { ItemId = itemId, WarehouseId = warehouseId })).ToList();
        }

        public async Task<List<WarehouseOnHandRow>> GetOnHandByWarehouseAsync(int itemId)
        {
            // On-hand per warehouse, counting only ledger rows with StockStatus = 1. The INNER
            // JOIN drops rows whose warehouse record is missing, HAVING keeps positive totals
            // only, and results are ordered by warehouse name.
            SqlQuery = @"
SELECT sl.`WarehouseId`, w.`Name` AS WarehouseName,
       SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` WHEN sl.`Flow` = -1 THEN -sl.`BaseQty` ELSE 0 END) AS OnHandQty
FROM `TblStockLedger` sl
INNER JOIN `TblWarehouse` w ON sl.`WarehouseId` = w.`Id`
WHERE sl.`ItemId` = @ItemId AND sl.`StockStatus` = 1
GROUP BY sl.`WarehouseId`, w.`Name`
HAVING OnHandQty > 0
ORDER BY w.`Name`;";
            return (await GetDataListAsync<WarehouseOnHandRow>(SqlQuery, new { ItemId = itemId })).ToList();
        }
    }
}
