/*
 * Stores inventory adjustments, which are stock counts turned into quantity changes per item line,
 * using Dapper with MySQL-dialect SQL. Each write method checks the user's right first, then works
 * in one transaction on its own connection and rolls the whole change back on any exception. A
 * Draft keeps its lines and batch allocations as entered. Saving with any other status goes
 * through SaveDetailsAndMaybePostAsync, which takes the in-hand quantity again from the stock
 * ledger, posts stock in and out movements, fixes line rates from the posted values and writes
 * paired journal rows. The inherited SqlQuery field is overwritten before every query, so each
 * statement must be set right before its call.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public class InventoryAdjustmentRepository : ItemTransactionRepoBase, IInventoryAdjustmentRepository
    {
        public InventoryAdjustmentRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo, IMasterRepository<Unit> unitRepo)
            : base(tenantContext, itemRepo, unitRepo) { }
        /// <summary>
        /// Called after the right check and before any connection is opened, so a bad model throws
        /// without touching the database. A branch or warehouse id of zero or less counts as
        /// missing.
        /// </summary>
        private void Validate(InventoryAdjustmentMaster model)
        {
            if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
            if (model.WarehouseId <= 0) throw new InvalidOperationException("Warehouse is required.");
            if (model.Details == null || !model.Details.Any()) throw new InvalidOperationException("At least one item line is required.");
        }

        /// <summary>
        /// Inserts the header, then the lines through SaveDetailsAndMaybePostAsync, then an
        /// activity log row, all in one transaction. A model whose Status is not Draft is posted at
        /// once.
        /// </summary>
        public async Task<bool> AddAsync(InventoryAdjustmentMaster model)
        {
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.StockCount, "inventory adjustments");
            Validate(model);

            using var cn = DapperConnection();
            // BeginTransaction needs an open connection, so a closed one is opened first.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The voucher type is fixed here, before AssignVoucherNoAsync, because that call
                // numbers vouchers for this type in TblInventoryAdjustment.VchNo.
                model.VchTypeId = 22;
                var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblInventoryAdjustment", "VchNo");
                model.VchNo = vchNo;
                model.FullVchNo = fullVchNo;

                SqlQuery = @"
INSERT INTO `TblInventoryAdjustment`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `Reason`, `Note`, `Status`, `AccIdInventoryAdjustmentOverride`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @Reason, @Note, @Status, @AccIdInventoryAdjustmentOverride, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                // The batch ends with SELECT LAST_INSERT_ID(), so the scalar returned is the new
                // header Id.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.VchTypeId,
                    model.VchNo,
                    model.FullVchNo,
                    model.VchDateTime,
                    model.BranchId,
                    model.WarehouseId,
                    Reason = (int)model.Reason,
                    model.Note,
                    Status = (int)model.Status,
                    model.AccIdInventoryAdjustmentOverride,
                    model.UserIdAdd
                }, transaction);
                // The detail inserts read model.Id as their AdjustmentId, so it must be set before
                // SaveDetailsAndMaybePostAsync runs.
                model.Id = newId;

                await SaveDetailsAndMaybePostAsync(cn, transaction, model);

                // The action name depends on the saved status: "DraftCreated" for a Draft,
                // "Created" for anything else.
                await ActivityLogHelper.LogAsync(cn, transaction, "InventoryAdjustment", newId,
                    model.Status == InventoryAdjustmentStatus.Draft ? "DraftCreated" : "Created",
                    $"Inventory Adjustment {model.FullVchNo} saved as {model.Status}.", model.UserIdAdd);

                // Nothing is committed until the header, lines, stock postings, journals and log
                // row have all succeeded. The catch rolls back and rethrows a new Exception that
                // keeps the original message and holds the original as its inner exception.
                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        /// <summary>
        /// Rewrites a Draft adjustment: the header is updated, the old lines and draft batches are
        /// deleted, and the lines are saved again. Changing Status away from Draft here posts the
        /// adjustment.
        /// </summary>
        public async Task<bool> UpdateAsync(InventoryAdjustmentMaster model)
        {
            await EnsureModifyRightAsync(model.UserIdModify, AppActivity.StockCount, "TblInventoryAdjustment", model.Id, "inventory adjustment", true);
            Validate(model);

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The status is read inside the transaction. A missing row, a Posted row and a
                // Cancelled row all throw, so only a Draft can be rewritten.
                SqlQuery = "SELECT `Status` FROM `TblInventoryAdjustment` WHERE `Id` = @Id;";
                var status = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = model.Id }, transaction);
                if (status == null) throw new InvalidOperationException("Inventory Adjustment not found.");
                if (status == (int)InventoryAdjustmentStatus.Posted)
                    throw new InvalidOperationException("Posted Inventory Adjustments cannot be edited. Cancel this adjustment instead.");
                if (status == (int)InventoryAdjustmentStatus.Cancelled)
                    throw new InvalidOperationException("Cancelled Inventory Adjustments cannot be edited.");

                // VchNo and FullVchNo are left out of the SET list, so the voucher number given on
                // creation is kept. FullVchNo in the log text below comes from the model as passed
                // in.
                SqlQuery = @"
UPDATE `TblInventoryAdjustment` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `Reason` = @Reason,
    `Note` = @Note, `Status` = @Status, `AccIdInventoryAdjustmentOverride` = @AccIdInventoryAdjustmentOverride, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, new
                {
                    model.VchDateTime,
                    model.BranchId,
                    model.WarehouseId,
                    Reason = (int)model.Reason,
                    model.Note,
                    Status = (int)model.Status,
                    model.AccIdInventoryAdjustmentOverride,
                    model.UserIdModify,
                    model.Id
                }, transaction);

                // Draft batches are found through their detail Ids, so they must be deleted before
                // the detail rows. If the order were swapped, the subquery would match nothing and
                // the batch rows would stay.
                SqlQuery = "DELETE FROM `TblInventoryAdjustmentDraftBatch` WHERE `DetailId` IN (SELECT `Id` FROM `TblInventoryAdjustmentDetail` WHERE `AdjustmentId` = @Id);";
                await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);
                SqlQuery = "DELETE FROM `TblInventoryAdjustmentDetail` WHERE `AdjustmentId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);

                await SaveDetailsAndMaybePostAsync(cn, transaction, model);

                // Moving a Draft to any other status is logged as created from draft. Staying a
                // Draft is logged as a modification. UserIdModify is used when set, and UserIdAdd
                // otherwise.
                if (model.Status != InventoryAdjustmentStatus.Draft)
                {
                    await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "InventoryAdjustment", model.Id, $"Inventory Adjustment {model.FullVchNo}", model.UserIdModify ?? model.UserIdAdd);
                }
                else
                {
                    await ActivityLogHelper.LogAsync(cn, transaction, "InventoryAdjustment", model.Id, "DraftModified",
                        $"Inventory Adjustment {model.FullVchNo} — status now {model.Status}.", model.UserIdModify ?? model.UserIdAdd);
                }

                transaction.Commit();
                // The result reflects only the header UPDATE's affected-row count.
                return rows > 0;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        /// <summary>
        /// For a Draft it only inserts the lines and their batch allocations. Otherwise it posts:
        /// it takes the in-hand quantity again, validates batches, stores the lines that change
        /// stock, posts stock in and out, sets line rates from the posted cost, and writes
        /// journals. It runs inside the caller's transaction and does not commit.
        /// </summary>
        private async Task SaveDetailsAndMaybePostAsync(IDbConnection cn, IDbTransaction transaction, InventoryAdjustmentMaster model)
        {
            // LineNo numbering starts at 1 in the order of model.Details and is saved with each
            // row.
            int lineNo = 1;
            
            if (model.Status == InventoryAdjustmentStatus.Draft)
            {
                // Save detail lines and draft batch allocations only
                foreach (var line in model.Details)
                {
                    line.AdjustmentId = model.Id;
                    line.LineNo = lineNo++;
                    SqlQuery = @"
INSERT INTO `TblInventoryAdjustmentDetail`
(`AdjustmentId`, `LineNo`, `ItemId`, `UnitId`, `InHandQty`, `NewQty`, `AdjustedQty`, `Rate`)
VALUES (@AdjustmentId, @LineNo, @ItemId, @UnitId, @InHandQty, @NewQty, @AdjustedQty, @Rate);
SELECT LAST_INSERT_ID();";
                    // LAST_INSERT_ID gives the new detail Id, which the draft batch rows below use
                    // as their DetailId.
                    line.Id = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);

                    foreach (var batch in line.BatchAllocations)
                    {
                        SqlQuery = "INSERT INTO `TblInventoryAdjustmentDraftBatch` (`DetailId`, `BatchNumber`, `Qty`) VALUES (@DetailId, @BatchNumber, @Qty);";
                        await cn.ExecuteAsync(SqlQuery, new { DetailId = line.Id, BatchNumber = batch.BatchNumber, Qty = batch.Qty }, transaction);
                    }
                }
                // A Draft stops here, so it touches neither the stock ledger nor the journals.
                return;
            }

            // Posting: Re-fetch current stock level from ledger and recalculate AdjustedQty to ensure it's current at posting time
            foreach (var line in model.Details)
            {
                // Nets ledger rows for the item in this warehouse: Flow 1 adds BaseQty, Flow -1
                // subtracts it, and only rows with StockStatus 1 count. COALESCE returns 0 when no
                // rows match.
                string stockQuery = @"
SELECT COALESCE(SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END), 0)
FROM `TblStockLedger` WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `StockStatus` = 1;";
                decimal currentRev = await cn.ExecuteScalarAsync<decimal>(stockQuery, new { ItemId = line.ItemId, WarehouseId = model.WarehouseId }, transaction);

                var item = await GetFullItemForPostingAsync(cn, transaction, line.ItemId);
                // If the line's unit is not among the item's units, the pack falls back to 1 and
                // the base quantity is used as is.
                decimal pack = item.Units.FirstOrDefault(u => u.UnitId == line.UnitId)?.Pack ?? 1m;

                // Convert base qty to the line's unit
                line.InHandQty = pack > 0 ? Math.Round(currentRev / pack, 4) : currentRev;
                // Example: a ledger total of 120 base units with pack 12 gives InHandQty 10. With
                // NewQty 7, AdjustedQty is -3, a decrease of 3 units. The in-hand value sent by
                // the client is replaced here.
                line.AdjustedQty = line.NewQty - line.InHandQty;
            }

            // Only lines that change stock go on from here. Lines with a zero change are neither
            // stored as detail rows nor posted.
            var nonZeroLines = model.Details.Where(l => l.AdjustedQty != 0).ToList();
            if (!nonZeroLines.Any()) 
                throw new InvalidOperationException("No lines have any quantity change to post.");

            var prefs = await GetPreferencesAsync();

            // Batch-tracked lines must account for the whole change. When the matching preference
            // is on, a smaller total is accepted: auto allocation for decreases, auto batch
            // creation for increases. Example: AdjustedQty -3 with allocations summing 2 passes
            // only if IsAutoBatchAllocation is true.
            foreach (var line in nonZeroLines.Where(l => l.TrackingMethod == InventoryTrackingMethod.Batchwise))
            {
                decimal totalAllocated = line.BatchAllocations.Sum(a => a.Qty);
                decimal required = Math.Abs(line.AdjustedQty);

                bool exactMatch;
                if (line.AdjustedQty < 0)
                {
                    exactMatch = prefs?.IsAutoBatchAllocation == true ? totalAllocated <= required : totalAllocated == required;
                }
                else
                {
                    exactMatch = prefs?.AutoCreateBatchOnStockIn == true ? totalAllocated <= required : totalAllocated == required;
                }

                if (!exactMatch) throw new InvalidOperationException($"Batch allocation for '{line.ItemName}' must exactly equal {required:N2} (currently {totalAllocated:N2}).");
            }

            var nonZeroLines_In = new List<StockPostingAdapterLine>();
            var nonZeroLines_Out = new List<StockPostingAdapterLine>();

            // Persist the recalculated detail lines into TblInventoryAdjustmentDetail
            lineNo = 1;
            // Each changing line is inserted again here, numbered from 1, so LineNo has no gaps
            // left by zero-change lines.
            foreach (var line in nonZeroLines)
            {
                line.AdjustmentId = model.Id;
                line.LineNo = lineNo++;

                SqlQuery = @"
INSERT INTO `TblInventoryAdjustmentDetail`
(`AdjustmentId`, `LineNo`, `ItemId`, `UnitId`, `InHandQty`, `NewQty`, `AdjustedQty`, `Rate`)
VALUES (@AdjustmentId, @LineNo, @ItemId, @UnitId, @InHandQty, @NewQty, @AdjustedQty, @Rate);
SELECT LAST_INSERT_ID();";
                line.Id = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);

                var item = await GetFullItemForPostingAsync(cn, transaction, line.ItemId);
                // First throws if the line's unit is not one of the item's units, and the whole
                // transaction then rolls back.
                var itemUnit = item.Units.First(u => u.UnitId == line.UnitId);

                decimal costPerBaseUnit;
                // For an increase, a positive Rate on the line is used as given. Otherwise the
                // cost from ResolveCogsUnitCostAsync is multiplied by the unit's pack. A decrease
                // carries no cost here; its value is read back from the stock-out posting further
                // down.
                if (line.AdjustedQty > 0)
                {
                    // Increase: keep the line's own rate, otherwise use the current cost for the unit
                    costPerBaseUnit = line.Rate > 0
                        ? line.Rate
                        : await ResolveCogsUnitCostAsync(cn, transaction, line.ItemId, model.WarehouseId, null) * itemUnit.Pack;
                }
                else
                {
                    costPerBaseUnit = 0;
                }

                decimal unpackedCost = costPerBaseUnit;

                // Qty is in the line's unit and always positive, since direction is set by which
                // list the line joins. Both lists share the line's BatchAllocations.
                var stockOutLine = new StockPostingAdapterLine
                {
                    Id = line.Id,
                    LineNo = line.LineNo,
                    ItemId = line.ItemId,
                    ItemName = line.ItemName,
                    UnitId = line.UnitId,
                    Qty = Math.Abs(line.AdjustedQty),
                    SelectedItem = item,
                    SelectedUnit = itemUnit,
                    BatchAllocations = line.BatchAllocations
                };

                if (line.AdjustedQty > 0)
                {
                    // The stock-in line carries the cost, and LineTaxableAmount is cost times
                    // quantity. Example: 4 units at 2.5 gives 10.
                    nonZeroLines_In.Add(new StockPostingAdapterLine
                    {
                        Id = line.Id,
                        LineNo = line.LineNo,
                        ItemId = line.ItemId,
                        ItemName = line.ItemName,
                        UnitId = line.UnitId,
                        Qty = line.AdjustedQty,
                        Rate = unpackedCost,
                        LineTaxableAmount = unpackedCost * line.AdjustedQty,
                        SelectedItem = item,
                        SelectedUnit = itemUnit,
                        BatchAllocations = line.BatchAllocations
                    });
                }
                else
                {
                    nonZeroLines_Out.Add(stockOutLine);
                }
            }

            // Increases are posted before decreases. Each call receives only its own lines, and
            // both are given the preferences read above.
            if (nonZeroLines_In.Any())
            {
                await PostStockInAsync(cn, transaction, model.WarehouseId, model.VchDateTime, model.Id, "InventoryAdjustment", nonZeroLines_In, prefs);
            }

            if (nonZeroLines_Out.Any())
            {
                await PostStockOutAsync(cn, transaction, model.WarehouseId, model.VchDateTime, model.Id, "InventoryAdjustment", nonZeroLines_Out, prefs);
            }

            // An override account of zero or less falls back to AccIdInventoryAdjustment in the
            // TblPreference row with Id 1. A NULL there throws, which stops the posting.
            int overrideAccId = model.AccIdInventoryAdjustmentOverride;
            if (overrideAccId <= 0)
            {
                SqlQuery = "SELECT `AccIdInventoryAdjustment` FROM `TblPreference` WHERE `Id` = 1;";
                var pref = await cn.ExecuteScalarAsync<int?>(SqlQuery, null, transaction);
                if (pref == null) throw new InvalidOperationException("Default Inventory Adjustment account is not configured in Preferences, and no override was provided.");
                overrideAccId = pref.Value;
            }

            var journals = new List<JournalEntry>();
            // Posted values are read per detail Id, split by flow, after both postings, so the
            // journals use the amounts the stock postings actually recorded.
            var postedValues = await GetPostedValueByDetailAsync(cn, transaction, "InventoryAdjustment", model.Id, StockFlow.In);
            var outValues = await GetPostedValueByDetailAsync(cn, transaction, "InventoryAdjustment", model.Id, StockFlow.Out);

            // Rate = total posted cost / |qty|
            foreach (var line in nonZeroLines)
            {
                // Example: a posted value of 45 for a change of 3 units gives a stored Rate of 15,
                // rounded to 4 decimals. A line missing from the dictionary gets cost 0 and so
                // rate 0.
                decimal lineCost = line.AdjustedQty > 0
                    ? postedValues.GetValueOrDefault(line.Id)
                    : outValues.GetValueOrDefault(line.Id);
                decimal absQty = Math.Abs(line.AdjustedQty);
                if (absQty <= 0) continue;

                line.Rate = Math.Round(lineCost / absQty, 4);
                string rateQuery = "UPDATE `TblInventoryAdjustmentDetail` SET `Rate` = @Rate WHERE `Id` = @Id;";
                await cn.ExecuteAsync(rateQuery, new { line.Rate, line.Id }, transaction);
            }

            // Increases: DR Stock Asset, CR Adjustment
            foreach (var line in model.Details.Where(l => l.AdjustedQty > 0))
            {
                SqlQuery = "SELECT `AccIdAsset` FROM `TblItem` WHERE `ItemId` = @ItemId;";
                int? assetAccId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { ItemId = line.ItemId }, transaction);
                decimal lineCost = postedValues.GetValueOrDefault(line.Id);
                if (assetAccId.HasValue && lineCost > 0)
                {
                    journals.Add(new JournalEntry { TranDate = model.VchDateTime, AccId = assetAccId.Value, DrAmount = lineCost, CrAmount = 0, RefType = "InventoryAdjustment", RefTrId = model.Id, Narration = $"Inventory Adjustment {model.FullVchNo} - {line.ItemName}", BranchId = model.BranchId, ItemId = line.ItemId });
                    journals.Add(new JournalEntry { TranDate = model.VchDateTime, AccId = overrideAccId, DrAmount = 0, CrAmount = lineCost, RefType = "InventoryAdjustment", RefTrId = model.Id, Narration = $"Inventory Adjustment {model.FullVchNo} - {line.ItemName}", BranchId = model.BranchId, ItemId = line.ItemId });
                }
            }

            // Decreases: DR Adjustment, CR Stock Asset
            foreach (var line in model.Details.Where(l => l.AdjustedQty < 0))
            {
                SqlQuery = "SELECT `AccIdAsset` FROM `TblItem` WHERE `ItemId` = @ItemId;";
                int? assetAccId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { ItemId = line.ItemId }, transaction);
                decimal lineCost = outValues.GetValueOrDefault(line.Id);
                if (assetAccId.HasValue && lineCost > 0)
                {
                    journals.Add(new JournalEntry { TranDate = model.VchDateTime, AccId = overrideAccId, DrAmount = lineCost, CrAmount = 0, RefType = "InventoryAdjustment", RefTrId = model.Id, Narration = $"Inventory Adjustment {model.FullVchNo} - {line.ItemName}", BranchId = model.BranchId, ItemId = line.ItemId });
                    journals.Add(new JournalEntry { TranDate = model.VchDateTime, AccId = assetAccId.Value, DrAmount = 0, CrAmount = lineCost, RefType = "InventoryAdjustment", RefTrId = model.Id, Narration = $"Inventory Adjustment {model.FullVchNo} - {line.ItemName}", BranchId = model.BranchId, ItemId = line.ItemId });
                }
            }

            // Journals are not merged, so each row keeps its own line cost.
            await PostJournalEntriesAsync1(cn, transaction, journals, false);
        }

        /// <summary>
        /// Reads the header with its branch and warehouse names, then the lines in LineNo order. A
        /// missing header returns null. Batch allocations are loaded only for batch-tracked items.
        /// </summary>
        public async Task<InventoryAdjustmentMaster> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT ia.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName
FROM `TblInventoryAdjustment` ia
INNER JOIN `TblBranch` b ON ia.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON ia.`WarehouseId` = w.`Id`
WHERE ia.`Id` = @Id;";
            var master = await GetDataSingleAsync<InventoryAdjustmentMaster>(SqlQuery, new { Id = id });
            // The INNER JOINs mean a header whose branch or warehouse row is gone is also returned
            // as null.
            if (master == null) return null;

            SqlQuery = @"
SELECT d.*, i.`ItemName`, i.`ItemCode`, i.`TrackingMethod`, u.`Code` AS UnitCode
FROM `TblInventoryAdjustmentDetail` d
INNER JOIN `TblItem` i ON d.`ItemId` = i.`ItemId`
LEFT JOIN `TblUnits` u ON d.`UnitId` = u.`Id`
WHERE d.`AdjustmentId` = @Id
ORDER BY d.`LineNo` ASC;";
            master.Details = (await GetDataListAsync<InventoryAdjustmentDetail>(SqlQuery, new { Id = id })).ToList();

            foreach (var line in master.Details.Where(d => d.TrackingMethod == InventoryTrackingMethod.Batchwise))
            {
                // A Draft's allocations come from its stored draft batch rows. A posted or
                // cancelled adjustment's allocations are rebuilt from the ledger rows written for
                // that detail line.
                if (master.Status == InventoryAdjustmentStatus.Draft)
                {
                    SqlQuery = "SELECT `BatchNumber`, `Qty` FROM `TblInventoryAdjustmentDraftBatch` WHERE `DetailId` = @DetailId;";
                    line.BatchAllocations = (await GetDataListAsync<BatchAllocation>(SqlQuery, new { DetailId = line.Id })).ToList();
                }
                else
                {
                    // Sums the signed base quantity per batch and drops batches that net to zero.
                    // Rows linked to this detail under any other RefType are not counted.
                    SqlQuery = @"
SELECT `BatchNumber`, SUM(`Flow` * `BaseQty`) AS Qty
FROM `TblStockLedger`
WHERE `RefType` = 'InventoryAdjustment' AND `RefDtlId` = @DetailId
GROUP BY `BatchNumber`
HAVING SUM(`Flow` * `BaseQty`) <> 0;";
                    line.BatchAllocations = (await GetDataListAsync<BatchAllocation>(SqlQuery, new { DetailId = line.Id })).ToList();
                    // Stock-out rows sum to a negative value, so decreases are negated to show
                    // positive batch quantities. Example: -3 becomes 3.
                    if (line.AdjustedQty < 0)
                    {
                        foreach (var a in line.BatchAllocations) a.Qty = -a.Qty;
                    }
                }
            }
            return master;
        }

        /// <summary>
        /// Returns every adjustment with its branch and warehouse names, newest voucher date first,
        /// with no branch limit or paging.
        /// </summary>
        public async Task<IEnumerable<InventoryAdjustmentMaster>> GetAllAsync()
        {
            SqlQuery = @"
SELECT ia.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName
FROM `TblInventoryAdjustment` ia
INNER JOIN `TblBranch` b ON ia.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON ia.`WarehouseId` = w.`Id`
ORDER BY ia.`VchDateTime` DESC;";
            return await GetDataListAsync<InventoryAdjustmentMaster>(SqlQuery, null);
        }

        public async Task<IEnumerable<InventoryAdjustmentMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // Requested branches are intersected with the accessible ones. With no request, all
            // accessible branches are used. An empty scope returns an empty list without querying.
            var branchScope = filter.BranchIds?.Any() == true ? filter.BranchIds.Intersect(accessibleBranchIds).ToList() : accessibleBranchIds;
            if (!branchScope.Any()) return Enumerable.Empty<InventoryAdjustmentMaster>();
            // Dapper expands the IN @BranchIds list. Each optional filter that is null turns its
            // clause into true. The search text matches anywhere in the voucher number or the
            // warehouse name.
            SqlQuery = @"
SELECT ia.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName
FROM `TblInventoryAdjustment` ia
INNER JOIN `TblBranch` b ON ia.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON ia.`WarehouseId` = w.`Id`
WHERE ia.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR ia.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR ia.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR ia.`Status` = @Status)
  AND (@SearchText IS NULL OR ia.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR w.`Name` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY ia.`VchNo` DESC";
            // LIMIT is added only when a limit is given. Otherwise every match is returned,
            // highest VchNo first.
            if (filter.Limit.HasValue) SqlQuery += " LIMIT @Limit;"; else SqlQuery += ";";
            return await GetDataListAsync<InventoryAdjustmentMaster>(SqlQuery,
                new { BranchIds = branchScope, filter.FromDate, filter.ToDate, filter.Status, filter.SearchText, filter.Limit });
        }

        /// <summary>
        /// Reverses a Posted adjustment's stock, reverses its journals, marks it Cancelled with the
        /// reason, and reopens stock counts that were posted into it. A Draft can also be
        /// cancelled, in which case no stock rows are mirrored.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.StockCount, "inventory adjustments");
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The existing record, including its status, is read through GetByIdAsync. The ??
                // turns a missing record into an exception that rolls everything back.
                var existing = await GetByIdAsync(id) ?? throw new InvalidOperationException("Inventory Adjustment not found.");
                if (existing.Status == InventoryAdjustmentStatus.Cancelled) throw new InvalidOperationException("Already cancelled.");

                var prefs = await GetPreferencesAsync();
                if (existing.Status == InventoryAdjustmentStatus.Posted)
                {
                    // Stock rows of the adjustment are mirrored under the
                    // "InventoryAdjustmentCancel" type, dated today. The AllowNegativeStock
                    // preference is passed along, and it counts as false when preferences are
                    // null.
                    await StockPostingHelper.MirrorRowsAsync(cn, transaction, "InventoryAdjustment", id, "InventoryAdjustmentCancel", id, DateTime.Today, prefs?.AllowNegativeStock == true);
                }

                // The journal reversal is dated today, not on the original voucher date.
                await CancelJournalAsync(cn, transaction, "InventoryAdjustment", id, DateTime.Today, "Reversal of " + existing.FullVchNo + " - Cancelled");

                SqlQuery = @"
UPDATE `TblInventoryAdjustment` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)InventoryAdjustmentStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, "InventoryAdjustment", id, "Cancelled", "Cancelled. Reason: " + reason, userId);

                // Reopen any count sessions posted into this adjustment, if the count table exists.
                SqlQuery = "SELECT COUNT(*) FROM information_schema.TABLES WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = 'TblStockCount';";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, null, transaction) > 0)
                {
                    SqlQuery = "SELECT `Id` FROM `TblStockCount` WHERE `AdjustmentId` = @Id AND `Status` = @Posted;";
                    var countIds = (await cn.QueryAsync<int>(SqlQuery, new { Id = id, Posted = (int)StockCountStatus.Posted }, transaction)).ToList();
                    // Each posted count linked to this adjustment goes back to Counting with its
                    // link cleared, and a "Reopened" entry is logged for each one.
                    foreach (var countId in countIds)
                    {
                        SqlQuery = "UPDATE `TblStockCount` SET `Status` = @Counting, `AdjustmentId` = NULL, `UserIdModify` = @UserId WHERE `Id` = @CountId;";
                        await cn.ExecuteAsync(SqlQuery, new { Counting = (int)StockCountStatus.Counting, UserId = userId, CountId = countId }, transaction);
                        await ActivityLogHelper.LogAsync(cn, transaction, "StockCount", countId, "Reopened",
                            "Counting again: Inventory Adjustment " + existing.FullVchNo + " was cancelled.", userId);
                    }
                }

                transaction.Commit();
                // The result reflects only the header status UPDATE.
                return rows > 0;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        /// <summary>
        /// Permanently removes a Draft adjustment. Other statuses throw and point to Cancel. Rows
        /// are deleted child first, batches then lines then header, because the batch delete finds
        /// its rows through the detail Ids.
        /// </summary>
        public async Task<bool> DeleteAsync(int id, int userId)
        {
            await EnsureDeleteRightAsync(userId, AppActivity.StockCount, "inventory adjustments");
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT `Status` FROM `TblInventoryAdjustment` WHERE `Id` = @Id;";
                var status = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = id }, transaction);
                if (status == null) throw new InvalidOperationException("Not found.");
                if (status != (int)InventoryAdjustmentStatus.Draft) throw new InvalidOperationException("Only Draft adjustments can be deleted. Use Cancel for Posted adjustments.");

                SqlQuery = "DELETE FROM `TblInventoryAdjustmentDraftBatch` WHERE `DetailId` IN (SELECT `Id` FROM `TblInventoryAdjustmentDetail` WHERE `AdjustmentId` = @Id);";
                await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);
                SqlQuery = "DELETE FROM `TblInventoryAdjustmentDetail` WHERE `AdjustmentId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);
                SqlQuery = "DELETE FROM `TblInventoryAdjustment` WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);

                transaction.Commit();
                // The result is whether the header row itself was deleted.
                return rows > 0;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }
    }
}
