/*
 * Merges one item into another within the tenant database. PreviewAsync and MergeAsync both check
 * the user's rights, open a transaction and call BuildSummaryAsync, which collects blockers,
 * warnings and, for every table column that can hold an item id, the count of rows pointing at the
 * source. The preview always rolls back. The merge rebuilds the summary inside its own transaction
 * and refuses when any blocker exists. It then moves unit rows, prices and packing remainders with
 * explicit conflict handling, repoints every other counted table, folds the cost queue row and
 * deletes or deactivates the source. Finally it logs and commits, and any exception rolls all of
 * it back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class ItemMergeRepository : MasterBase, IItemMergeRepository
    {
        /// <summary>
        /// Seconds, used for the per-table counts and repoint updates, which run against whatever
        /// tables the schema query finds, including large ledgers.
        /// </summary>
        const int LongTimeout = 600;

        /// <summary>Tables that are handled explicitly — never repointed blindly.</summary>
        static readonly HashSet<string> SpecialTables = new(StringComparer.OrdinalIgnoreCase)
        {
            "TblItem", "TblItemUnit", "TblPriceListDtl", "TblPackingRemainder", "TblCostAdjustmentQueue",
        };

        /// <summary>
        /// Table and column names from information_schema are pasted into SQL text, so only names
        /// made of letters, digits and underscores are used; any other name is skipped, neither
        /// counted nor repointed.
        /// </summary>
        static readonly Regex SafeName = new(@"^[A-Za-z0-9_]+$");

        public ItemMergeRepository(ITenantContext tenantContext) : base(tenantContext) { }

        public async Task<ItemMergeSummary> PreviewAsync(int sourceItemId, int targetItemId, int userId)
        {
            // Previewing needs only the Modify right, whatever the delete choice will be.
            await EnsureRightsAsync(userId, deleteSource: false);

            using var cn = DapperConnection();
            // The transaction needs an open connection, so it is opened only when not already
            // open.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                return await BuildSummaryAsync(cn, transaction, sourceItemId, targetItemId);
            }
            finally
            {
                // Rolled back whether the summary was built or an exception escaped, so a preview
                // never leaves changes.
                transaction.Rollback();
            }
        }

        public async Task<ItemMergeSummary> MergeAsync(ItemMergeRequest request)
        {
            // The Delete right is checked as well only when the source is to be deleted.
            await EnsureRightsAsync(request.UserId, request.DeleteSource);

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();

            try
            {
                var p = new { Source = request.SourceItemId, Target = request.TargetItemId };
                // The summary is rebuilt inside this transaction instead of reusing the preview,
                // so the blockers and the table list driving step 4 reflect the data as it is now.
                var summary = await BuildSummaryAsync(cn, transaction, p.Source, p.Target);
                // All blocker messages are joined into one exception, which the catch below rolls
                // back and rethrows.
                if (!summary.CanMerge)
                    throw new InvalidOperationException(string.Join(" ", summary.Blockers));

                // 1. TblItemUnit — union the units the source sells in. A unit the target already
                //    has keeps the target's pack size and barcode.
                await cn.ExecuteAsync(@"
INSERT INTO `TblItemUnit` (`ItemId`, `UnitId`, `Pack`, `BaseSellPrice`, `BarCode`, `IsBase`, `IsDefaultPurchase`, `IsDefaultSales`, `IsDefaultProduction`)
SELECT @Target, s.`UnitId`, s.`Pack`, s.`BaseSellPrice`, s.`BarCode`, 0, 0, 0, 0
FROM `TblItemUnit` s
WHERE s.`ItemId` = @Source
  AND NOT EXISTS (SELECT 1 FROM `TblItemUnit` t WHERE t.`ItemId` = @Target AND t.`UnitId` = s.`UnitId`);",
                    p, transaction);

                // Units copied above carry every IsBase and default flag as 0, so the target's
                // base and default units are unchanged; this only sets HasMultiUnit when the
                // target now has more than one unit row, and never clears it.
                await cn.ExecuteAsync(@"
UPDATE `TblItem` SET `HasMultiUnit` = 1
WHERE `ItemId` = @Target AND (SELECT COUNT(*) FROM `TblItemUnit` WHERE `ItemId` = @Target) > 1;",
                    p, transaction);

                // 2. TblPriceListDtl — the source's prices for those units move over. The source
                //    price of a unit that both items have a price for is deleted first, so the
                //    target's price is kept.
                await cn.ExecuteAsync(@"
DELETE s FROM `TblPriceListDtl` s
INNER JOIN `TblPriceListDtl` t ON t.`PriceListId` = s.`PriceListId` AND t.`UnitId` = s.`UnitId` AND t.`ItemId` = @Target
WHERE s.`ItemId` = @Source;",
                    p, transaction);

                // After the delete above, no remaining source price shares a price list and unit
                // with a target price, so repointing cannot duplicate one.
                await cn.ExecuteAsync(
                    "UPDATE `TblPriceListDtl` SET `ItemId` = @Target WHERE `ItemId` = @Source;",
                    p, transaction);

                // 3. TblPackingRemainder — keyed by (ItemId, BatchNumber, PackagingItemId).
                await cn.ExecuteAsync(@"
UPDATE `TblPackingRemainder` t
INNER JOIN `TblPackingRemainder` s ON s.`ItemId` = @Source AND s.`BatchNumber` <=> t.`BatchNumber` AND s.`PackagingItemId` <=> t.`PackagingItemId`
SET t.`RemainderQty` = t.`RemainderQty` + s.`RemainderQty`
WHERE t.`ItemId` = @Target;",
                    p, transaction);

                // Once the source quantities are added onto matching target rows, those source
                // rows are deleted. The null-safe <=> lets rows with a NULL batch or packaging
                // still match: a target row (batch NULL, packaging 5, qty 3) and a source row
                // (NULL, 5, qty 2) end as one target row of qty 5.
                await cn.ExecuteAsync(@"
DELETE s FROM `TblPackingRemainder` s
INNER JOIN `TblPackingRemainder` t ON t.`ItemId` = @Target AND t.`BatchNumber` <=> s.`BatchNumber` AND t.`PackagingItemId` <=> s.`PackagingItemId`
WHERE s.`ItemId` = @Source;",
                    p, transaction);

                // The source rows left have no target counterpart, so they simply take the target
                // id.
                await cn.ExecuteAsync(
                    "UPDATE `TblPackingRemainder` SET `ItemId` = @Target WHERE `ItemId` = @Source;",
                    p, transaction);

                // A row that now has the same item, the same batch and the same packaging twice
                // cannot hold both quantities, so they are added up.
                await cn.ExecuteAsync(@"
UPDATE `TblPackingRemainder` t
INNER JOIN `TblPackingRemainder` s ON s.`ItemId` = t.`ItemId` AND s.`BatchNumber` = t.`BatchNumber` AND s.`PackagingItemId` = @Source
SET t.`RemainderQty` = t.`RemainderQty` + s.`RemainderQty`
WHERE t.`PackagingItemId` = @Target;",
                    p, transaction);

                // This is the same add-then-delete pattern for the source used as a packaging
                // item, matched on ItemId and BatchNumber with plain equality.
                await cn.ExecuteAsync(@"
DELETE s FROM `TblPackingRemainder` s
INNER JOIN `TblPackingRemainder` t ON t.`ItemId` = s.`ItemId` AND t.`BatchNumber` = s.`BatchNumber` AND t.`PackagingItemId` = @Target
WHERE s.`PackagingItemId` = @Source;",
                    p, transaction);

                // The remaining rows that use the source as packaging now use the target.
                await cn.ExecuteAsync(
                    "UPDATE `TblPackingRemainder` SET `PackagingItemId` = @Target WHERE `PackagingItemId` = @Source;",
                    p, transaction);

                // 4. Every remaining table that references the source item is repointed. The
                //    quantities are in the same base unit on both sides (checked above), so the
                //    history still adds up.
                foreach (var table in summary.Tables.Where(t => t.Rows > 0 && !SpecialTables.Contains(t.Table)))
                {
                    // Only tables counted with rows in this transaction's summary reach here,
                    // minus the special tables handled above. The column can be any name ending in
                    // ItemId or any column with a foreign key to TblItem, so columns such as a BOM
                    // row's item id are repointed too.
                    string sql = $"UPDATE `{table.Table}` SET `{table.Column}` = @Target WHERE `{table.Column}` = @Source;";
                    await cn.ExecuteAsync(sql, p, transaction, commandTimeout: LongTimeout);
                }

                // The cost queue holds one row per item: the source's row (also the one its moved stock rows
                // have just queued) joins the target's, from the earlier date.
                await cn.ExecuteAsync(@"
INSERT INTO `TblCostAdjustmentQueue` (`ItemId`, `FromDate`)
SELECT @Target, s.`SourceDate` FROM (SELECT `FromDate` AS SourceDate FROM `TblCostAdjustmentQueue` WHERE `ItemId` = @Source) s
ON DUPLICATE KEY UPDATE `FromDate` = LEAST(`FromDate`, s.`SourceDate`);",
                    p, transaction);

                // The upsert above inserts nothing when the source has no queue row; otherwise the
                // target's FromDate becomes the earlier of the two dates. The source's row is then
                // removed.
                await cn.ExecuteAsync("DELETE FROM `TblCostAdjustmentQueue` WHERE `ItemId` = @Source;", p, transaction);

                // 5. The source item is deleted, or deactivated when it is kept.
                if (request.DeleteSource)
                {
                    // The unit rows not already on the target were copied to it in step 1; the
                    // rest are discarded with the source.
                    await cn.ExecuteAsync("DELETE FROM `TblItemUnit` WHERE `ItemId` = @Source;", p, transaction);
                    await cn.ExecuteAsync("DELETE FROM `TblItem` WHERE `ItemId` = @Source;", p, transaction);
                    // Reported back so the caller knows the source row is gone rather than
                    // inactive.
                    summary.SourceDeleted = true;
                }
                else
                {
                    // A separate parameter object is built because p has no UserId.
                    await cn.ExecuteAsync(
                        "UPDATE `TblItem` SET `IsActive` = 0, `UserIdModify` = @UserId WHERE `ItemId` = @Source;",
                        new { p.Source, UserId = request.UserId }, transaction);
                }

                // The log row is written in the same transaction under the target's id, so it
                // commits or rolls back with the merge.
                await ActivityLogHelper.LogAsync(cn, transaction, "Item", p.Target, "Merged",
                    $"Item '{summary.SourceName}' merged into '{summary.TargetName}': {summary.TotalRows} row(s) moved; " +
                    (request.DeleteSource ? "source deleted." : "source deactivated."),
                    request.UserId);

                transaction.Commit();
                // Merged is set only after the commit succeeds.
                summary.Merged = true;
                return summary;
            }
            catch (Exception ex)
            {
                // On any failure, including the blocker exception, everything is undone and a new
                // exception with the same message is thrown, keeping the original as the inner
                // exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        async Task EnsureRightsAsync(int userId, bool deleteSource)
        {
            // Both preview and merge require Modify on items.
            if (!await IsUserAuthorizeAsync(userId, AppActivity.Item, RightType.Modify))
                throw new UnauthorizedAccessException("Not authorised to merge items. The Item Modify right is required.");

            // Delete is demanded only when the source will be deleted, so a user without it can
            // still merge and keep the source inactive.
            if (deleteSource && !await IsUserAuthorizeAsync(userId, AppActivity.Item, RightType.Delete))
                throw new UnauthorizedAccessException("Not authorised to delete items. Untick 'Delete' to keep the merged item as inactive.");
        }

        /// <summary>
        /// Everything both items appear on, every check, and the blockers that make the merge
        /// unsafe. Run for the preview and again inside the merge transaction.
        /// </summary>
        async Task<ItemMergeSummary> BuildSummaryAsync(IDbConnection cn, IDbTransaction transaction,
                                                       int source, int target)
        {
            var summary = new ItemMergeSummary();
            var p = new { Source = source, Target = target };

            // --- the two items -------------------------------------------------
            var items = await cn.QueryAsync<(int ItemId, string ItemCode, string ItemName, int TypeId, string TypeName,
                                            int BaseUnitId, string BaseUnitName, int TrackingMethod,
                                            int? AccIdAsset, int? AccIdIncome, int? AccIdCogs)>(@"
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, i.`TypeId`, ty.`TypeName`, i.`BaseUnitId`, u.`Name` AS BaseUnitName,
       i.`TrackingMethod`, i.`AccIdAsset`, i.`AccIdIncome`, i.`AccIdCogs`
FROM `TblItem` i
INNER JOIN `TblItemType` ty ON ty.`Id` = i.`TypeId`
LEFT JOIN `TblUnits` u ON u.`Id` = i.`BaseUnitId`
WHERE i.`ItemId` IN @Ids;",
                new { Ids = new[] { source, target } }, transaction);

            // When source and target are equal the IN list yields one row, so ToDictionary never
            // meets a duplicate key.
            var byId = items.ToDictionary(i => i.ItemId);

            if (source == target) summary.Blockers.Add("Choose two different items.");
            if (!byId.TryGetValue(source, out var src)) summary.Blockers.Add("The item to merge was not found.");
            if (!byId.TryGetValue(target, out var tgt)) summary.Blockers.Add("The item to merge into was not found.");
            // Returning early leaves the table list empty and makes CanMerge false for MergeAsync.
            if (summary.Blockers.Any()) return summary;

            // Names are shown as "code - name".
            summary.SourceName = $"{src.ItemCode} - {src.ItemName}";
            summary.TargetName = $"{tgt.ItemCode} - {tgt.ItemName}";

            // --- blockers ------------------------------------------------------
            if (src.TypeId != tgt.TypeId)
                summary.Blockers.Add($"The items are of different types ({src.TypeName} and {tgt.TypeName}). Only items of the same type can be merged.");

            // Stock quantities of both items are summed in the target's base unit, so differing
            // base units block.
            if (src.BaseUnitId != tgt.BaseUnitId)
                summary.Blockers.Add(
                    $"The items have different base units ({src.BaseUnitName} and {tgt.BaseUnitName}), " +
                    "so their stock quantities cannot be added up.");

            if (src.TrackingMethod != tgt.TrackingMethod)
                summary.Blockers.Add("One item is tracked by batch and the other is not.");

            // A unit both items sell in must be the same pack size, otherwise the priced
            // package no longer contains what its name says it does.
            var packMismatch = (await cn.QueryAsync<string>(@"
SELECT CONCAT(u.`Name`, ' (', TRIM(TRAILING '.' FROM TRIM(TRAILING '0' FROM s.`Pack`)), ' vs ', TRIM(TRAILING '.' FROM TRIM(TRAILING '0' FROM t.`Pack`)), ')')
FROM `TblItemUnit` s
INNER JOIN `TblItemUnit` t ON t.`UnitId` = s.`UnitId` AND t.`ItemId` = @Target
INNER JOIN `TblUnits` u ON u.`Id` = s.`UnitId`
WHERE s.`ItemId` = @Source AND s.`Pack` <> t.`Pack`;", p, transaction)).ToList();
            // The SQL strips trailing zeros and then a trailing dot from each pack, so a pack of
            // 12.000 on one item against 24.000 on the other is listed as "Box (12 vs 24)" for a
            // unit named Box.
            if (packMismatch.Any())
                summary.Blockers.Add("These units have a different pack size on each item: " + string.Join(", ", packMismatch) + ". Make them the same first.");

            // The same batch number on both items would put two different batches onto one balance row.
            var collidingBatches = (await cn.QueryAsync<string>(@"
SELECT DISTINCT s.`BatchNumber`
FROM `TblStockLedger` s
WHERE s.`ItemId` = @Source AND s.`BatchNumber` IS NOT NULL AND s.`BatchNumber` <> ''
  AND EXISTS (SELECT 1 FROM `TblStockLedger` t WHERE t.`ItemId` = @Target AND t.`BatchNumber` = s.`BatchNumber`)
LIMIT 10;", p, transaction)).ToList();
            // NULL and empty batch numbers are ignored, and at most ten colliding batch numbers
            // are listed because of the LIMIT 10.
            if (collidingBatches.Any())
                summary.Blockers.Add("Both items have stock rows with the same batch number (" + string.Join(", ", collidingBatches) +
                                     "), which would combine two different batches.");

            // A BOM whose finished product is a BOM row of itself after the merge.
            var selfBoms = (await cn.QueryAsync<string>(@"
SELECT DISTINCT m.`Code`
FROM `TblBOMMaster` m
INNER JOIN `TblBOMDetail` d ON d.`BOMId` = m.`Id`
WHERE (m.`ItemToProduceId` = @Target AND d.`RowItemId` = @Source)
   OR (m.`ItemToProduceId` = @Source AND d.`RowItemId` = @Target);", p, transaction)).ToList();
            // This collects the codes of BOMs in which one item produces and the other is an
            // ingredient, since both become the same item.
            if (selfBoms.Any())
                summary.Blockers.Add("After the merge these BOMs would use the item they produce: " + string.Join(", ", selfBoms) + ".");

            // --- warnings ------------------------------------------------------
            if ((await cn.ExecuteScalarAsync<int>(
                    "SELECT (SELECT COUNT(*) FROM `TblBOMMaster` WHERE `ItemToProduceId` = @Source) * (SELECT COUNT(*) FROM `TblBOMMaster` WHERE `ItemToProduceId` = @Target);",
                    p, transaction)) > 0)
                summary.Warnings.Add("Both items have a BOM; the target will have all of them afterwards.");

            // Differing asset, income or COGS accounts only warn; nothing here moves past
            // postings.
            if (src.AccIdAsset != tgt.AccIdAsset || src.AccIdIncome != tgt.AccIdIncome || src.AccIdCogs != tgt.AccIdCogs)
                summary.Warnings.Add("The items use different accounts. Past postings stay on the source item's accounts; new postings use the target's.");

            // This uses the same join as the price delete in MergeAsync, so the count equals the
            // source prices that the merge will drop.
            int priceCollisions = await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblPriceListDtl` s
INNER JOIN `TblPriceListDtl` t ON t.`PriceListId` = s.`PriceListId` AND t.`UnitId` = s.`UnitId` AND t.`ItemId` = @Target
WHERE s.`ItemId` = @Source;", p, transaction);
            if (priceCollisions > 0)
                summary.Warnings.Add($"{priceCollisions} price list price(s) exist for both items; the target's prices are kept.");

            // Any ledger row for the source, of any quantity, counts as stock.
            bool sourceHasStock = await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM `TblStockLedger` WHERE `ItemId` = @Source;", p, transaction) > 0;
            if (sourceHasStock)
                summary.Warnings.Add("The source's stock is added to the target, so the target's average cost becomes the combined average.");

            // --- every other table with an ItemId column ----------------------
            foreach (var (table, column) in await cn.QueryAsync<(string Table, string Column)>(@"
SELECT c.`TABLE_NAME`, c.`COLUMN_NAME`
FROM information_schema.COLUMNS c
INNER JOIN information_schema.TABLES t ON t.`TABLE_SCHEMA` = c.`TABLE_SCHEMA` AND t.`TABLE_NAME` = c.`TABLE_NAME` AND t.`TABLE_TYPE` = 'BASE TABLE'
WHERE c.`TABLE_SCHEMA` = DATABASE()
  AND (c.`COLUMN_NAME` LIKE '%ItemId'
       OR EXISTS (SELECT 1 FROM information_schema.KEY_COLUMN_USAGE k
                  WHERE k.`TABLE_SCHEMA` = c.`TABLE_SCHEMA` AND k.`TABLE_NAME` = c.`TABLE_NAME` AND k.`COLUMN_NAME` = c.`COLUMN_NAME`
                    AND k.`REFERENCED_TABLE_NAME` = 'TblItem'))
ORDER BY c.`TABLE_NAME`, c.`COLUMN_NAME`;", transaction: transaction))
            {
                // The schema query returns base tables in the current database whose column ends
                // in ItemId (so also PackagingItemId or RowItemId) or has a foreign key to
                // TblItem. TblItem itself is skipped, while the special tables are still counted
                // here and filtered out in MergeAsync.
                if (table.Equals("TblItem", StringComparison.OrdinalIgnoreCase)) continue;
                if (!SafeName.IsMatch(table) || !SafeName.IsMatch(column)) continue;

                // Only tables with at least one source row are added, and that list is what step 4
                // repoints.
                int rows = await cn.ExecuteScalarAsync<int>(
                    $"SELECT COUNT(*) FROM `{table}` WHERE `{column}` = @Source;", p, transaction, commandTimeout: LongTimeout);
                if (rows > 0)
                    summary.Tables.Add(new ItemMergeTableCount { Table = table, Column = column, Rows = rows });
            }

            // An empty Blockers list is what lets the merge go ahead.
            return summary;
        }
    }
}
