/*
 * Zeroes stock in chosen warehouses before a recount by posting one Inventory Adjustment per
 * warehouse. PreviewAsync and ResetAsync both run PlanAsync inside a database transaction. The
 * preview always rolls back; the reset refuses to go on while PlanAsync reports blockers, then
 * closes transfers in transit, zeroes each warehouse and settles open dispatch before one commit.
 * ZeroWarehouseAsync writes the adjustment header, detail lines, stock ledger rows and the
 * matching journals. Open dispatch is worked out by GetOpenDispatchLinesAsync, which compares
 * outgoing ledger quantities with recorded dispatch entries line by line.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    /// <summary>
    /// Brings the selected warehouses to zero with one Inventory Adjustment per warehouse,
    /// ahead of a full recount.
    /// </summary>
    public class StockResetRepository : TransactionRepoBase, IStockResetRepository
    {
        /// <summary>
        /// Passed both as the adjustment's VchTypeId and to AssignVoucherNoAsync, so numbering and
        /// the stored type stay the same.
        /// </summary>
        private const int AdjustmentVchTypeId = 22;
        /// <summary>
        /// Passed as Dapper's commandTimeout, which is in seconds, to the ledger-wide queries that
        /// scan every row of a warehouse.
        /// </summary>
        private const int LongTimeout = 600;
        /// <summary>
        /// Net quantities whose absolute value is at or below this count as zero. A batch netting
        /// 0.00003 is neither zeroed nor reported, while one netting 0.0001 is.
        /// </summary>
        private static readonly decimal QtyTolerance = 0.00005m;
        /// <summary>
        /// The only ledger reference types whose outgoing rows are compared against dispatch
        /// entries.
        /// </summary>
        private static readonly string[] DispatchRefTypes = { "Invoice", "DeliveryNote", "VendorCredit" };

        private readonly IUserBranchAccessRepository _branchAccess;

        public StockResetRepository(ITenantContext tenantContext, IUserBranchAccessRepository branchAccess)
            : base(tenantContext)
        {
            _branchAccess = branchAccess;
        }

        /// <summary>
        /// Runs the same checks as the reset without writing anything. The user's accessible
        /// warehouses limit both the listed rows and the selection.
        /// </summary>
        public async Task<StockResetPreview> PreviewAsync(List<int> warehouseIds, StockResetTransitMode transitMode, int userId)
        {
            var accessible = await _branchAccess.GetAccessibleWarehouseIdsAsync(userId);
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                return await PlanAsync(cn, transaction, accessible, warehouseIds, transitMode);
            }
            finally
            {
                // Runs whether PlanAsync returns or throws, so the preview transaction never
                // commits.
                transaction.Rollback(); // read-only
            }
        }

        /// <summary>
        /// Builds the warehouse list, the blockers, the warnings and the CanReset flag. ResetAsync
        /// calls it inside its own transaction so the checks see the same data it then writes.
        /// </summary>
        private async Task<StockResetPreview> PlanAsync(IDbConnection cn, IDbTransaction transaction,
            List<int> accessible, List<int> selectedIds, StockResetTransitMode transitMode)
        {
            var preview = new StockResetPreview();
            // Removes duplicates and any warehouse the user cannot reach. For example, [3, 3, 7]
            // with access to [3] becomes [3].
            var selected = selectedIds.Distinct().Where(accessible.Contains).ToList();

            // The summary covers every accessible warehouse, not only the selected ones, so the
            // caller can list all choices. It is skipped when the user has no warehouses.
            if (accessible.Any())
            {
                // The inner query nets each item, batch and status in a warehouse and keeps only
                // groups beyond the tolerance. Lines counts those groups, Items counts distinct
                // items, and NegativeLines counts groups below zero. Value sums net quantity times
                // unit cost row by row.
                preview.Warehouses = (await cn.QueryAsync<StockResetWarehouseRow>(@"
SELECT w.`Id` AS WarehouseId, w.`Name` AS WarehouseName, COALESCE(b.`Name`, '') AS BranchName,
       CAST(COUNT(DISTINCT s.`ItemId`) AS SIGNED) AS Items, CAST(COUNT(s.`ItemId`) AS SIGNED) AS `Lines`,
       CAST(COALESCE(SUM(s.`Qty` < 0), 0) AS SIGNED) AS NegativeLines, COALESCE(SUM(s.`Value`), 0) AS Value
FROM `TblWarehouse` w
LEFT JOIN `TblBranch` b ON b.`Id` = w.`BranchId`
LEFT JOIN (
    SELECT `ItemId`, `WarehouseId`,
           SUM(CASE `Flow` WHEN 1 THEN `BaseQty` WHEN -1 THEN -`BaseQty` ELSE 0 END) AS Qty,
           SUM(CASE `Flow` WHEN 1 THEN `BaseQty` WHEN -1 THEN -`BaseQty` ELSE 0 END * COALESCE(`UnitCost`, 0)) AS Value
    FROM `TblStockLedger`
    WHERE `WarehouseId` IN @Ids
    GROUP BY `ItemId`, `WarehouseId`, COALESCE(`BatchNumber`, ''), `StockStatus`
    HAVING ABS(Qty) > @Tolerance
) s ON s.`WarehouseId` = w.`Id`
WHERE w.`Id` IN @Ids
GROUP BY w.`Id`, w.`Name`, b.`Name`
ORDER BY b.`Name`, w.`Name`;",
                    new { Ids = accessible, Tolerance = QtyTolerance }, transaction, commandTimeout: LongTimeout)).ToList();
            }

            // Without a selection only the warehouse list is returned, with this single blocker.
            if (!selected.Any())
            {
                preview.Blockers.Add("Choose at least one warehouse.");
                return preview;
            }

            // Preferences live in the row with Id 1. If that row is missing, the tuple defaults to
            // null accounts and dispatch turned off.
            var prefs = await cn.QueryFirstOrDefaultAsync<(int? AdjAccId, int? ClearingAccId, bool DispatchOn)>(
                "SELECT `AccIdInventoryAdjustment`, `AccIdInterBranchClearing`, `EnableDispatchCenter` FROM `TblPreference` WHERE `Id` = 1;",
                transaction: transaction);
            preview.DispatchCenterEnabled = prefs.DispatchOn;

            // The adjustment account matters only when some selected warehouse actually has stock
            // lines to zero.
            if (preview.Warehouses.Any(w => selected.Contains(w.WarehouseId) && w.Lines > 0)
                && (prefs.AdjAccId == null || prefs.AdjAccId <= 0))
                preview.Blockers.Add("The default Inventory Adjustment account is not set in Preferences.");

            // Uses the same item, batch and status grouping as ZeroWarehouseAsync, so it finds
            // items that would stop the posting. At most ten names are shown.
            var noAsset = (await cn.QueryAsync<string>(@"
SELECT DISTINCT CONCAT(i.`ItemCode`, ' - ', i.`ItemName`)
FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
WHERE sl.`WarehouseId` IN @Ids AND COALESCE(i.`AccIdAsset`, 0) <= 0
GROUP BY sl.`ItemId`, sl.`WarehouseId`, COALESCE(sl.`BatchNumber`, ''), sl.`StockStatus`, i.`ItemCode`, i.`ItemName`
HAVING ABS(SUM(CASE sl.`Flow` WHEN 1 THEN sl.`BaseQty` WHEN -1 THEN -sl.`BaseQty` ELSE 0 END)) > @Tolerance
LIMIT 10;",
                new { Ids = selected, Tolerance = QtyTolerance }, transaction, commandTimeout: LongTimeout)).ToList();
            if (noAsset.Any())
                preview.Blockers.Add("These items have stock but no inventory (asset) account; set one on the item first: "
                    + string.Join(", ", noAsset) + ".");

            // Value is the cost posted out of the source for each transfer. A transfer counts when
            // it is still Initiated and either end is a selected warehouse.
            preview.TransfersInTransit = (await cn.QueryAsync<StockResetTransferRow>(@"
SELECT t.`Id`, t.`FullVchNo`, t.`VchDateTime`, sw.`Name` AS SourceWarehouseName, dw.`Name` AS DestWarehouseName,
       COALESCE((SELECT SUM(sl.`BaseQty` * COALESCE(sl.`UnitCost`, 0)) FROM `TblStockLedger` sl
                 WHERE sl.`RefType` = 'StockTransfer' AND sl.`RefTrId` = t.`Id` AND sl.`Flow` = -1), 0) AS Value
FROM `TblStockTransfer` t
LEFT JOIN `TblWarehouse` sw ON sw.`Id` = t.`SourceWarehouseId`
LEFT JOIN `TblWarehouse` dw ON dw.`Id` = t.`DestWarehouseId`
WHERE t.`Status` = @Initiated AND (t.`SourceWarehouseId` IN @Ids OR t.`DestWarehouseId` IN @Ids)
ORDER BY t.`VchDateTime`, t.`Id`;",
                new { Ids = selected, Initiated = (int)DocumentStatus.Initiated }, transaction)).ToList();

            // In Block mode any transfer in transit stops the reset. Otherwise closing it needs
            // both accounts. The adjustment account is checked first, so only one of the two
            // messages can appear.
            if (preview.TransfersInTransit.Any())
            {
                if (transitMode == StockResetTransitMode.Block)
                    preview.Blockers.Add($"{preview.TransfersInTransit.Count} stock transfer(s) are still in transit. Accept or cancel them first, or choose to close them without stock.");
                else
                {
                    if (prefs.AdjAccId == null || prefs.AdjAccId <= 0)
                        preview.Blockers.Add("The default Inventory Adjustment account is not set in Preferences (needed to write off transfers in transit).");
                    else if (prefs.ClearingAccId == null || prefs.ClearingAccId <= 0)
                        preview.Blockers.Add("The default Inter-Branch Clearing account is not set in Preferences.");
                }
            }

            // Open dispatch is counted only when the dispatch center is on. When it is off the
            // count stays at its default.
            if (preview.DispatchCenterEnabled)
                preview.OpenDispatchLines = (await GetOpenDispatchLinesAsync(cn, transaction, selected)).Count;

            if (preview.Warehouses.Any(w => selected.Contains(w.WarehouseId) && w.NegativeLines > 0))
                preview.Warnings.Add("Some stock is below zero; it is brought up to zero at the average cost.");

            // A reset is worth running if any selected warehouse has stock lines, any transfer is
            // in transit, or any dispatch line is open.
            preview.CanReset = preview.Warehouses.Any(w => selected.Contains(w.WarehouseId) && w.Lines > 0)
                || preview.TransfersInTransit.Any() || preview.OpenDispatchLines > 0;
            return preview;
        }

        /// <summary>
        /// Fails fast on access before a connection is opened. Then everything runs in one
        /// transaction, so a failure in any warehouse undoes every warehouse, transfer and dispatch
        /// change.
        /// </summary>
        public async Task<StockResetResult> ResetAsync(StockResetRequest request)
        {
            var accessible = await _branchAccess.GetAccessibleWarehouseIdsAsync(request.UserId);
            var selected = request.WarehouseIds.Distinct().Where(accessible.Contains).ToList();
            // Compares distinct counts, so a single unreachable warehouse among the chosen ones
            // rejects the whole request.
            if (selected.Count != request.WarehouseIds.Distinct().Count())
                throw new UnauthorizedAccessException("You do not have access to one of the chosen warehouses.");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Planning is repeated inside the write transaction rather than trusting an
                // earlier preview. Any blocker aborts with all of its messages joined together.
                var preview = await PlanAsync(cn, transaction, accessible, selected, request.TransitMode);
                if (preview.Blockers.Any())
                    throw new InvalidOperationException(string.Join(" ", preview.Blockers));
                if (!preview.CanReset)
                    throw new InvalidOperationException("There is no stock, transfer in transit or open dispatch to reset in the chosen warehouses.");

                // QueryFirstAsync throws if the preferences row is missing. The blockers have
                // already confirmed that the accounts needed below are set.
                var prefs = await cn.QueryFirstAsync<(int? AdjAccId, int? ClearingAccId, bool DispatchOn)>(
                    "SELECT `AccIdInventoryAdjustment`, `AccIdInterBranchClearing`, `EnableDispatchCenter` FROM `TblPreference` WHERE `Id` = 1;",
                    transaction: transaction);
                // A single timestamp is shared by every voucher, ledger row, journal and log
                // written in this reset.
                var now = DateTime.Now;
                var result = new StockResetResult();

                // The blockers make both accounts non-null whenever transfers are listed here.
                // Block mode would already have stopped the reset, which is what the
                // null-forgiving operators rely on.
                if (preview.TransfersInTransit.Any())
                    result.TransfersClosed = await CloseTransfersAsync(cn, transaction,
                        preview.TransfersInTransit.Select(t => t.Id).ToList(), prefs.AdjAccId!.Value, prefs.ClearingAccId!.Value, now, request.UserId);

                foreach (var warehouseId in selected)
                {
                    // A warehouse with no stock beyond the tolerance returns a null number and
                    // adds nothing to the result.
                    var (vchNo, lines) = await ZeroWarehouseAsync(cn, transaction, warehouseId, prefs.AdjAccId.GetValueOrDefault(), now, request.UserId);
                    if (vchNo != null) { result.AdjustmentNos.Add(vchNo); result.LinesZeroed += lines; }
                }

                if (prefs.DispatchOn)
                {
                    // Moving the start date to tomorrow leaves every line dated today or earlier
                    // before the start date, where GetOpenDispatchLinesAsync ignores it. Any other
                    // mode writes entries that close the open lines.
                    if (request.DispatchMode == StockResetDispatchMode.MoveStartDate)
                    {
                        await cn.ExecuteAsync("UPDATE `TblPreference` SET `DispatchStartDate` = @Date WHERE `Id` = 1;", new { Date = now.Date.AddDays(1) }, transaction);
                        result.DispatchStartDateMoved = true;
                    }
                    else result.DispatchLinesCleared = await ClearDispatchAsync(cn, transaction, selected, request.UserId);
                }

                // Uses the names from the preview list, filtered to the selection, to write one
                // summary entry for the whole reset.
                await ActivityLogHelper.LogAsync(cn, transaction, "StockReset", 0, "Reset",
                    $"Stock reset for recount in {string.Join(", ", preview.Warehouses.Where(w => selected.Contains(w.WarehouseId)).Select(w => w.WarehouseName))}: {result.LinesZeroed} line(s) zeroed"
                    + (result.AdjustmentNos.Any() ? " (" + string.Join(", ", result.AdjustmentNos) + ")" : "")
                    + (result.TransfersClosed > 0 ? $", {result.TransfersClosed} transfer(s) in transit closed without stock" : "")
                    + (result.DispatchLinesCleared > 0 ? $", {result.DispatchLinesCleared} dispatch line(s) cleared" : "")
                    + (result.DispatchStartDateMoved ? $", Dispatch Start Date moved to {now.Date.AddDays(1):dd-MMM-yyyy}" : "") + ".",
                    request.UserId);

                transaction.Commit();
                return result;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        /// <summary>
        /// Posts one Inventory Adjustment that zeroes one warehouse. Does not commit; the
        /// caller owns the transaction.
        /// </summary>
        private async Task<(string? VchNo, int Lines)> ZeroWarehouseAsync(IDbConnection cn, IDbTransaction transaction,
            int warehouseId, int adjAccId, DateTime when, int userId)
        {
            // The FOR UPDATE locks this warehouse's ledger rows before the balances are read.
            // Other transactions cannot change the quantities until this one ends.
            await cn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM `TblStockLedger` WHERE `WarehouseId` = @Id FOR UPDATE;",
                new { Id = warehouseId }, transaction, commandTimeout: LongTimeout);

            // Nets the warehouse per item, batch and status, treating an empty batch the same as a
            // null one and returning it as null. Batch details come from MAX over the group's
            // rows. Groups within the tolerance are dropped.
            var onHand = (await cn.QueryAsync<OnHandRow>(@"
SELECT `ItemId`, NULLIF(COALESCE(`BatchNumber`, ''), '') AS BatchNumber, `StockStatus`,
       SUM(CASE `Flow` WHEN 1 THEN `BaseQty` WHEN -1 THEN -`BaseQty` ELSE 0 END) AS Qty,
       MAX(`ManBatchNumber`) AS ManBatchNumber, MAX(`ExpiryDate`) AS ExpiryDate,
       MAX(`BestBeforeDate`) AS BestBeforeDate, MAX(`AlertDate`) AS AlertDate
FROM `TblStockLedger`
WHERE `WarehouseId` = @Id
GROUP BY `ItemId`, COALESCE(`BatchNumber`, ''), `StockStatus`
HAVING ABS(Qty) > @Tolerance
ORDER BY `ItemId`, ExpiryDate, BatchNumber;",
                new { Id = warehouseId, Tolerance = QtyTolerance }, transaction, commandTimeout: LongTimeout)).ToList();
            // A warehouse with nothing to zero gets no voucher.
            if (!onHand.Any()) return (null, 0);

            var warehouse = await cn.QueryFirstAsync<(int BranchId, string Name)>(
                "SELECT `BranchId`, `Name` FROM `TblWarehouse` WHERE `Id` = @Id;", new { Id = warehouseId }, transaction);

            var itemIds = onHand.Select(r => r.ItemId).Distinct().ToList();
            // Keyed by item id and used for the base unit, the asset account and the name of each
            // item.
            var items = (await cn.QueryAsync<(int ItemId, int BaseUnitId, int? AccIdAsset, string ItemName)>(
                "SELECT `ItemId`, `BaseUnitId`, `AccIdAsset`, `ItemName` FROM `TblItem` WHERE `ItemId` IN @Ids;",
                new { Ids = itemIds }, transaction)).ToDictionary(i => i.ItemId);

            // The voucher number is taken just before the header insert, inside the same
            // transaction.
            var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, AdjustmentVchTypeId, "TblInventoryAdjustment", "VchNo");
            var adjustmentId = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblInventoryAdjustment`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `Reason`, `Note`, `Status`, `AccIdInventoryAdjustmentOverride`, `UserIdAdd`)
VALUES (@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @Reason, @Note, @Status, 0, @UserId);
SELECT LAST_INSERT_ID();",
                new
                {
                    VchTypeId = AdjustmentVchTypeId,
                    VchNo = vchNo,
                    FullVchNo = fullVchNo,
                    VchDateTime = when,
                    BranchId = warehouse.BranchId,
                    WarehouseId = warehouseId,
                    Reason = (int)StockAdjustmentReason.Other,
                    Note = "Stock reset to zero before a full recount",
                    Status = (int)DocumentStatus.Final,
                    UserId = userId
                }, transaction);

            // Maps each item to its detail line id. The ledger rows and the journal values are
            // tied back to items through it.
            var detailIds = new Dictionary<int, int>();
            var lineNo = 0;
            // There is one detail line per item, summed across batches and statuses. For example,
            // batch A at +5 and batch B at -2 give InHand 3 and Adjusted -3 on one line.
            foreach (var group in onHand.GroupBy(r => r.ItemId))
            {
                var inHand = group.Sum(r => r.Qty);
                detailIds[group.Key] = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblInventoryAdjustmentDetail` (`AdjustmentId`, `LineNo`, `ItemId`, `UnitId`, `InHandQty`, `NewQty`, `AdjustedQty`, `Rate`)
VALUES (@AdjustmentId, @LineNo, @ItemId, @UnitId, @InHandQty, 0, @AdjustedQty, 0);
SELECT LAST_INSERT_ID();",
                    new { AdjustmentId = adjustmentId, LineNo = ++lineNo, ItemId = group.Key, UnitId = items[group.Key].BaseUnitId,
                        InHandQty = inHand, AdjustedQty = -inHand }, transaction);
            }

            // The rows below zero, which become In movements, come before the rows above zero,
            // which become Out movements. Quantities are base quantities, so Pack is 1 and the
            // unit is the base unit. In the example above, batch B gets In 2 and batch A gets Out
            // 5.
            var entries = onHand.OrderBy(r => r.Qty > 0).Select(r => new StockLedgerEntry
            {
                ItemId = r.ItemId, WarehouseId = warehouseId, UnitId = items[r.ItemId].BaseUnitId, Pack = 1,
                Qty = Math.Abs(r.Qty), BaseQty = Math.Abs(r.Qty), Flow = r.Qty > 0 ? StockFlow.Out : StockFlow.In,
                BatchNumber = r.BatchNumber, ManBatchNumber = r.ManBatchNumber, ExpiryDate = r.ExpiryDate,
                BestBeforeDate = r.BestBeforeDate, AlertDate = r.AlertDate, IsRootBatch = false,
                TranDate = when, RefType = "InventoryAdjustment", RefTrId = adjustmentId,
                RefDtlId = detailIds[r.ItemId], StockStatus = (StockStatus)r.StockStatus
            }).ToList();
            await StockPostingHelper.PostExactRowsAsync(cn, transaction, entries);

            // Values are read back per detail line as the posting priced them, separately for In
            // and Out. The journals therefore match the ledger rather than the preview's estimate.
            var inValue = await StockPostingHelper.GetPostedValueByDetailAsync(cn, transaction, "InventoryAdjustment", adjustmentId, StockFlow.In);
            var outValue = await StockPostingHelper.GetPostedValueByDetailAsync(cn, transaction, "InventoryAdjustment", adjustmentId, StockFlow.Out);

            var journals = new List<JournalEntry>();
            foreach (var (itemId, detailId) in detailIds)
            {
                var item = items[itemId];
                // Stops the whole reset, including other warehouses, if an item with stock has no
                // asset account.
                if (item.AccIdAsset == null || item.AccIdAsset <= 0)
                    throw new InvalidOperationException($"Item '{item.ItemName}' has no inventory (asset) account.");

                // The local function captures this iteration's item, so each narration and ItemId
                // belongs to the current line.
                void Add(int accId, decimal dr, decimal cr) => journals.Add(new JournalEntry
                {
                    TranDate = when, AccId = accId, DrAmount = dr, CrAmount = cr, RefType = "InventoryAdjustment",
                    RefTrId = adjustmentId, Narration = "Inventory Adjustment " + fullVchNo + " - stock reset - " + item.ItemName,
                    BranchId = warehouse.BranchId, ItemId = itemId
                });

                // Stock brought up from below zero debits the asset account and credits the
                // adjustment account. Stock removed does the reverse. For example, removed stock
                // worth 150 gives Dr adjustment 150 and Cr asset 150.
                var added = inValue.GetValueOrDefault(detailId);
                if (added > 0) { Add(item.AccIdAsset!.Value, added, 0); Add(adjAccId, 0, added); }
                var removed = outValue.GetValueOrDefault(detailId);
                if (removed > 0) { Add(adjAccId, removed, 0); Add(item.AccIdAsset!.Value, 0, removed); }
            }
            await PostJournalEntriesAsync(cn, transaction, journals);

            await ActivityLogHelper.LogAsync(cn, transaction, "InventoryAdjustment", adjustmentId, "Created",
                $"Inventory Adjustment {fullVchNo} posted by the stock reset: {warehouse.Name} brought to zero ({onHand.Count} line(s), {detailIds.Count} item(s)).", userId);
            // The returned count is item, batch and status lines, not items.
            return (fullVchNo, onHand.Count);
        }

        /// <summary>
        /// Closes transfers still in transit without returning stock; the value posted out of
        /// the source is written off from the inter-branch clearing account to the inventory
        /// adjustment account.
        /// </summary>
        private async Task<int> CloseTransfersAsync(IDbConnection cn, IDbTransaction transaction,
            List<int> ids, int adjAccId, int clearingAccId, DateTime when, int userId)
        {
            var count = 0;
            foreach (var id in ids)
            {
                // Reads the transfer again under a row lock. One whose status is no longer
                // Initiated is skipped and not counted.
                var transfer = await cn.QueryFirstAsync<(int Id, string FullVchNo, int SourceBranchId, int Status)>(
                    "SELECT `Id`, `FullVchNo`, `SourceBranchId`, `Status` FROM `TblStockTransfer` WHERE `Id` = @Id FOR UPDATE;",
                    new { Id = id }, transaction);
                if (transfer.Status != (int)DocumentStatus.Initiated) continue;

                // Sums the value of every Out row of the transfer across its detail lines. This is
                // what left the source and never arrived.
                var inTransit = (await StockPostingHelper.GetPostedValueByDetailAsync(cn, transaction,
                    "StockTransfer", id, StockFlow.Out)).Values.Sum();
                // A transfer with no posted value is still cancelled, just without a journal.
                if (inTransit > 0)
                {
                    var narration = "Stock Transfer " + transfer.FullVchNo + " - closed in transit by stock reset";
                    await PostJournalEntriesAsync(cn, transaction, new List<JournalEntry>
                    {
                        new() { TranDate = when, AccId = adjAccId, DrAmount = inTransit, CrAmount = 0,
                            RefType = "StockTransfer", RefTrId = id, Narration = narration, BranchId = transfer.SourceBranchId },
                        new() { TranDate = when, AccId = clearingAccId, DrAmount = 0, CrAmount = inTransit,
                            RefType = "StockTransfer", RefTrId = id, Narration = narration, BranchId = transfer.SourceBranchId }
                    }, allowDuplicateAccountsPerRefTrId: true);
                }

                await cn.ExecuteAsync(@"UPDATE `TblStockTransfer` SET `Status` = @Cancelled, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;",
                    new { Cancelled = (int)DocumentStatus.Cancelled, Reason = "Closed by stock reset (no stock returned; value written off to Inventory Adjustment)", UserId = userId, Id = id }, transaction);
                await ActivityLogHelper.LogAsync(cn, transaction, "StockTransfer", id, "Cancelled", "Closed by stock reset (no stock returned; value written off to Inventory Adjustment).", userId);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Open dispatch remainders on invoice, delivery note and vendor credit lines: the
        /// quantity issued from stock minus what has been dispatched, for lines dated on or
        /// after the dispatch start date.
        /// </summary>
        private static async Task<List<DispatchKeyRow>> GetOpenDispatchLinesAsync(IDbConnection cn, IDbTransaction transaction,
            List<int> warehouseIds)
        {
            // With no start date set, today is used, so only lines dated today or later count as
            // open.
            DateTime? startDate = await cn.ExecuteScalarAsync<DateTime?>(
                "SELECT `DispatchStartDate` FROM `TblPreference` WHERE `Id` = 1;", transaction: transaction);
            var startDateValue = startDate?.Date ?? DateTime.Today;

            // Totals the outgoing base quantity per document line, warehouse and batch.
            // MaxTranDate is used for the start-date filter.
            var required = (await cn.QueryAsync<DispatchKeyRow>(@"
SELECT `RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, NULLIF(COALESCE(`BatchNumber`, ''), '') AS BatchNumber,
       MAX(`ItemId`) AS ItemId, MAX(`UnitId`) AS UnitId, MAX(`Pack`) AS Pack, SUM(`BaseQty`) AS BaseQty, MAX(`TranDate`) AS MaxTranDate
FROM `TblStockLedger`
WHERE `Flow` = -1 AND `RefDtlId` IS NOT NULL AND `RefType` IN @RefTypes AND `WarehouseId` IN @Ids
GROUP BY `RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, NULLIF(COALESCE(`BatchNumber`, ''), '');",
                new { RefTypes = DispatchRefTypes, Ids = warehouseIds }, transaction, commandTimeout: LongTimeout)).ToList();

            // Dispatch entries are grouped by the same key, which keeps the dictionary keys
            // unique. DispatchKey's value equality lets ledger lines find them.
            var dispatched = (await cn.QueryAsync<DispatchKeyRow>(@"
SELECT `RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, NULLIF(COALESCE(`BatchNumber`, ''), '') AS BatchNumber,
       MAX(`ItemId`) AS ItemId, MAX(`UnitId`) AS UnitId, MAX(`Pack`) AS Pack, SUM(`BaseQty`) AS BaseQty
FROM `TblDispatchEntry`
WHERE `RefType` IN @RefTypes AND `WarehouseId` IN @Ids
GROUP BY `RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, NULLIF(COALESCE(`BatchNumber`, ''), '');",
                new { RefTypes = DispatchRefTypes, Ids = warehouseIds }, transaction, commandTimeout: LongTimeout))
                .ToDictionary(d => new DispatchKey(d.RefType, d.RefTrId, d.RefDtlId, d.WarehouseId, d.BatchNumber));

            var open = new List<DispatchKeyRow>();
            foreach (var row in required)
            {
                var key = new DispatchKey(row.RefType, row.RefTrId, row.RefDtlId, row.WarehouseId, row.BatchNumber);
                // The key is removed before the date check. Dispatch recorded for a line dated
                // before the start date is then not picked up later as over-dispatch.
                var done = dispatched.TryGetValue(key, out var d) ? d.BaseQty : 0m;
                dispatched.Remove(key);
                if (row.MaxTranDate != null && row.MaxTranDate.Value.Date < startDateValue) continue;
                // For example, 10 issued and 4 dispatched leaves 6 open. A negative remainder,
                // meaning over-dispatch, is kept as well.
                var remaining = row.BaseQty - done;
                if (Math.Abs(remaining) > QtyTolerance)
                    open.Add(new DispatchKeyRow
                    {
                        RefType = row.RefType, RefTrId = row.RefTrId, RefDtlId = row.RefDtlId, WarehouseId = row.WarehouseId,
                        BatchNumber = row.BatchNumber, ItemId = row.ItemId, UnitId = row.UnitId,
                        Pack = row.Pack > 0 ? row.Pack : 1, BaseQty = remaining
                    });
            }
            // Dispatch entries left over after matching have no outgoing ledger line. They are
            // returned with a negated quantity so that clearing cancels them, and the date filter
            // does not apply to them.
            foreach (var extra in dispatched.Values.Where(d => Math.Abs(d.BaseQty) > QtyTolerance))
                open.Add(new DispatchKeyRow
                {
                    RefType = extra.RefType, RefTrId = extra.RefTrId, RefDtlId = extra.RefDtlId, WarehouseId = extra.WarehouseId,
                    BatchNumber = extra.BatchNumber, ItemId = extra.ItemId, UnitId = extra.UnitId,
                    Pack = extra.Pack > 0 ? extra.Pack : 1, BaseQty = -extra.BaseQty // dispatched over the quantity
                });
            return open;
        }

        /// <summary>
        /// Records dispatch entries for whatever remains open, closing dispatch without
        /// touching any stock movement.
        /// </summary>
        private static async Task<int> ClearDispatchAsync(IDbConnection cn, IDbTransaction transaction,
            List<int> warehouseIds, int userId)
        {
            // Recomputes the open lines inside the reset transaction rather than reusing the
            // preview count.
            var open = await GetOpenDispatchLinesAsync(cn, transaction, warehouseIds);
            if (!open.Any()) return 0;

            // Dapper runs the insert once for each element of the sequence. Qty is converted back
            // to packs and rounded to four places; for example, BaseQty 6 with Pack 4 gives Qty
            // 1.5. Negative remainders insert negative entries.
            await cn.ExecuteAsync(@"
INSERT INTO `TblDispatchEntry`
(`RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, `ItemId`, `BatchNumber`, `UnitId`, `Pack`, `Qty`, `BaseQty`, `Note`, `UserId`)
VALUES
(@RefType, @RefTrId, @RefDtlId, @WarehouseId, @ItemId, @BatchNumber, @UnitId, @Pack, @Qty, @BaseQty, @Note, @UserId);",
                open.Select(o => new
                {
                    o.RefType, o.RefTrId, o.RefDtlId, o.WarehouseId, o.ItemId, o.BatchNumber, o.UnitId, o.Pack,
                    Qty = Math.Round(o.BaseQty / o.Pack, 4), BaseQty = Math.Round(o.BaseQty, 4),
                    Note = "Cleared by stock reset", UserId = userId
                }), transaction, commandTimeout: LongTimeout);

            // One log entry is written per document, however many of its lines were cleared.
            foreach (var (refType, refTrId) in open.Select(o => (o.RefType, o.RefTrId)).Distinct())
                await ActivityLogHelper.LogAsync(cn, transaction, refType, refTrId, "Dispatched", "Dispatch cleared by the stock reset.", userId);
            return open.Count;
        }

        /// <summary>
        /// Record struct equality compares all five fields, including a null batch, so it serves as
        /// the dictionary key for matching.
        /// </summary>
        private readonly record struct DispatchKey(string RefType, int RefTrId, int RefDtlId, int WarehouseId, string? BatchNumber);

        /// <summary>
        /// Holds one netted item, batch and status group of a warehouse. Qty is signed: above zero
        /// is stock to remove, below zero is stock to bring up.
        /// </summary>
        private class OnHandRow
        {
            public int ItemId { get; set; }
            public string? BatchNumber { get; set; }
            /// <summary>
            /// Read as an integer and cast to the StockStatus enum when the ledger rows are built.
            /// </summary>
            public int StockStatus { get; set; }
            public decimal Qty { get; set; }
            public string? ManBatchNumber { get; set; }
            public DateTime? ExpiryDate { get; set; }
            public DateTime? BestBeforeDate { get; set; }
            public DateTime? AlertDate { get; set; }
        }

        /// <summary>
        /// Used both for raw query rows and for computed open remainders. BaseQty is signed in the
        /// remainders.
        /// </summary>
        private class DispatchKeyRow
        {
            public string RefType { get; set; } = "";
            public int RefTrId { get; set; }
            public int RefDtlId { get; set; }
            public int WarehouseId { get; set; }
            public string? BatchNumber { get; set; }
            public int ItemId { get; set; }
            public int UnitId { get; set; }
            public decimal Pack { get; set; }
            public decimal BaseQty { get; set; }
            /// <summary>
            /// Filled only by the ledger query; dispatch entry rows leave it null.
            /// </summary>
            public DateTime? MaxTranDate { get; set; }
        }
    }
}
