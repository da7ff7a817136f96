/*
 * Manages price lists, each made of a header row in TblPriceListMas and per-item, per-unit detail
 * rows in TblPriceListDtl. The list reads return headers only, while GetByIdAsync also loads the
 * details together with item, type, category and unit data and the base sell price. Add and update
 * validate first, then open their own connection and write the header and a full replacement of
 * the details inside one transaction, through SyncDetailsAsync. GetEffectivePriceAsync loads a
 * single detail row with its master price and returns the price the model computes from it.
 */
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class PriceListRepository(ITenantContext tenantContext) : MasterBase(tenantContext), IPriceListRepository
    {
        public async Task<IEnumerable<PriceListMas>> GetAllAsync()
        {
            // Details are not loaded here, so priceListDtls is not filled by this query.
            SqlQuery = @"
SELECT `Id`, `PriceListName`, `DifferenceAsDiscount`, `IsActive`, `Note`
FROM `TblPriceListMas`
ORDER BY `PriceListName` ASC;";

            return await GetDataListAsync<PriceListMas>(SqlQuery);
        }

        public async Task<PriceListMas?> GetByIdAsync(int id)
        {
            // Get header
            SqlQuery = @"
SELECT `Id`, `PriceListName`, `DifferenceAsDiscount`, `IsActive`, `Note`
FROM `TblPriceListMas`
WHERE `Id` = @Id;";

            var mas = await GetDataSingleAsync<PriceListMas>(SqlQuery, new { Id = id });
            // When the header is missing the detail query is skipped entirely.
            if (mas == null) return null;

            // Get details with joined item/unit/category/base price info
            SqlQuery = @"
SELECT
    d.`PriceListId`, d.`ItemId`, d.`UnitId`, d.`Mode`, d.`ManualPrice`, d.`PercentValue`,
    i.`ItemCode`, i.`ItemName`, i.`RegionalName` AS ItemRegionalName,
    t.`TypeName` AS ItemTypeName, c.`Name` AS ItemCategoryName,
    u.`Code` AS UnitCode,
    iu.`BaseSellPrice` AS MasterPrice
FROM `TblPriceListDtl` d
INNER JOIN `TblItem` i ON d.`ItemId` = i.`ItemId`
INNER JOIN `TblItemType` t ON i.`TypeId` = t.`Id`
INNER JOIN `TblItemCategory` c ON i.`CatId` = c.`Id`
INNER JOIN `TblUnits` u ON d.`UnitId` = u.`Id`
LEFT JOIN `TblItemUnit` iu ON d.`ItemId` = iu.`ItemId` AND d.`UnitId` = iu.`UnitId`
WHERE d.`PriceListId` = @PriceListId
ORDER BY i.`ItemName` ASC;";

            // The INNER JOINs drop any detail whose item, type, category or unit row is missing.
            // The LEFT JOIN keeps a detail whose item and unit have no TblItemUnit row, with
            // MasterPrice left null.
            var dtls = await GetDataListAsync<PriceListDtl>(SqlQuery, new { PriceListId = id });
            mas.priceListDtls = dtls.ToList();

            return mas;
        }

        public async Task<bool> AddAsync(PriceListMas model)
        {
            // Validation uses the base helpers rather than this connection, so it runs before and
            // outside the transaction.
            await ValidateAndOptimizeModelAsync(model);

            // A dedicated connection is needed so the header and detail statements can share one
            // transaction.
            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();

            using var transaction = cn.BeginTransaction();
            try
            {
                // Insert Header
                SqlQuery = @"
INSERT INTO `TblPriceListMas` (`PriceListName`, `DifferenceAsDiscount`, `IsActive`, `Note`)
VALUES (@PriceListName, @DifferenceAsDiscount, @IsActive, @Note);
SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID() runs in the same batch on the same connection, so it returns
                // the id generated by this insert.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.PriceListName,
                    model.DifferenceAsDiscount,
                    model.IsActive,
                    model.Note
                }, transaction);

                // The new Id must be set before SyncDetailsAsync, which copies model.Id into each
                // detail as its PriceListId.
                model.Id = newId;

                // Insert Details
                await SyncDetailsAsync(cn, transaction, model);

                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                // Rolling back undoes the header insert if writing the details fails. The caller
                // then receives a plain Exception with the original exception as its
                // InnerException.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<bool> UpdateAsync(PriceListMas model)
        {
            await ValidateAndOptimizeModelAsync(model);

            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();

            using var transaction = cn.BeginTransaction();
            try
            {
                // Update Header
                SqlQuery = @"
UPDATE `TblPriceListMas`
SET `PriceListName` = @PriceListName, `DifferenceAsDiscount` = @DifferenceAsDiscount,
    `IsActive` = @IsActive, `Note` = @Note
WHERE `Id` = @Id;";

                int rows = await cn.ExecuteAsync(SqlQuery, new
                {
                    model.Id,
                    model.PriceListName,
                    model.DifferenceAsDiscount,
                    model.IsActive,
                    model.Note
                }, transaction);

                // Sync Details
                await SyncDetailsAsync(cn, transaction, model);

                transaction.Commit();
                // The result reflects only the header update. The details are replaced whatever
                // this row count is.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Replaces the details rather than merging them: every existing row for the list is
        /// deleted, then the current rows are inserted. It runs on the caller's connection and
        /// transaction.
        /// </summary>
        private async Task SyncDetailsAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, PriceListMas model)
        {
            // Delete existing details
            SqlQuery = @"DELETE FROM `TblPriceListDtl` WHERE `PriceListId` = @PriceListId;";
            await cn.ExecuteAsync(SqlQuery, new { PriceListId = model.Id }, transaction);

            // Insert new details
            var validDetails = model.priceListDtls?.Where(d => d.ItemId > 0 && d.UnitId > 0).ToList();
            // A null or empty list still leaves the earlier delete in place, so the price list
            // ends up with no details.
            if (validDetails == null || !validDetails.Any()) return;

            foreach (var dtl in validDetails)
            {
                // The foreign key is written onto the caller's own detail objects.
                dtl.PriceListId = model.Id;
            }

            SqlQuery = @"
INSERT INTO `TblPriceListDtl` (`PriceListId`, `ItemId`, `UnitId`, `Mode`, `ManualPrice`, `PercentValue`)
VALUES (@PriceListId, @ItemId, @UnitId, @Mode, @ManualPrice, @PercentValue);";

            // Passing a sequence makes Dapper run the insert once per element. The enum Mode is
            // stored as its int value.
            await cn.ExecuteAsync(SqlQuery, validDetails.Select(d => new
            {
                d.PriceListId,
                d.ItemId,
                d.UnitId,
                Mode = (int)d.Mode,
                d.ManualPrice,
                d.PercentValue
            }), transaction);
        }

        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = @"DELETE FROM `TblPriceListMas` WHERE `Id` = @Id;";
            var affected = await ExecuteAsync(SqlQuery, new { Id = id });
            return affected > 0;
        }

        public async Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            SqlQuery = @"UPDATE `TblPriceListMas` SET `IsActive` = @IsActive WHERE `Id` = @Id;";
            // The bool is sent as 1 or 0.
            var affected = await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive ? 1 : 0 });
            return affected > 0;
        }

        public async Task<bool> ValidateAndOptimizeModelAsync(PriceListMas model)
        {
            model.PriceListName = model.PriceListName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(model.PriceListName))
                throw new InvalidOperationException("Price list name is required.");

            // Unique name check
            SqlQuery = @"SELECT COUNT(*) FROM `TblPriceListMas` WHERE `PriceListName` = @PriceListName AND `Id` <> @Id;";
            // Excluding the model's own Id lets an update keep its current name.
            int count = await ExecuteScalarAsync<int>(SqlQuery, new { model.PriceListName, Id = model.Id });
            if (count > 0)
                throw new InvalidOperationException($"A price list named '{model.PriceListName}' already exists.");

            // Duplicate item/unit check in details
            if (model.priceListDtls != null)
            {
                // Rows are grouped on the ItemId and UnitId pair. Two rows with item 7 and unit 2
                // form a group of 2, which fails. Blank rows with ItemId 0 and the same UnitId are
                // grouped too, even though SyncDetailsAsync would later drop them.
                var duplicates = model.priceListDtls
                    .GroupBy(d => new { d.ItemId, d.UnitId })
                    .Where(g => g.Count() > 1)
                    .ToList();

                if (duplicates.Any())
                    throw new InvalidOperationException("Duplicate item/unit combinations are not allowed within the same price list.");

                // Validate negative price values
                foreach (var dtl in model.priceListDtls)
                {
                    // Only the field that the row's mode uses is checked. A negative value in the
                    // other field passes.
                    if (dtl.Mode == PriceEntryMode.Manual && dtl.ManualPrice < 0)
                        throw new InvalidOperationException($"Manual price cannot be negative.");
                    if (dtl.Mode == PriceEntryMode.PercentageDifference && dtl.PercentValue < 0)
                        throw new InvalidOperationException($"Percentage value cannot be negative.");
                }
            }

            return true;
        }

        public async Task<decimal?> GetEffectivePriceAsync(int priceListId, int itemId, int unitId)
        {
            // Single optimized SQL query to determine exact price based on percentage mode or manual override mode
            SqlQuery = @"
SELECT d.`Mode`, d.`ManualPrice`, d.`PercentValue`, iu.`BaseSellPrice` AS MasterPrice
FROM `TblPriceListDtl` d
LEFT JOIN `TblItemUnit` iu ON d.`ItemId` = iu.`ItemId` AND d.`UnitId` = iu.`UnitId`
WHERE d.`PriceListId` = @PriceListId AND d.`ItemId` = @ItemId AND d.`UnitId` = @UnitId;";

            // The LEFT JOIN gives MasterPrice as null when the item and unit have no base price.
            // When no detail matches the combination, dtl is null and so is the result.
            var dtl = await GetDataSingleAsync<PriceListDtl>(SqlQuery, new { PriceListId = priceListId, ItemId = itemId, UnitId = unitId });

            return dtl?.EffectivePrice;
        }

        public async Task<IEnumerable<PriceListMas>> GetActiveAsync()
        {
            SqlQuery = @"
SELECT `Id`, `PriceListName`, `DifferenceAsDiscount`, `IsActive`, `Note`
FROM `TblPriceListMas`
WHERE `IsActive` = 1
ORDER BY `PriceListName` ASC;";

            return await GetDataListAsync<PriceListMas>(SqlQuery);
        }
    }
}
