using System.Data;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.TransModels.FinancialModels;
using MySqlConnector;

namespace FiscalApp.Lib.Repositories.InventoryRepo;

/// <summary>Restating warehouse-stock values under the current costing methods — see <see cref="IInventoryCostRepostRepository"/>.</summary>
public class InventoryCostRepostRepository : TransactionRepoBase, IInventoryCostRepostRepository
{
    private readonly IGoodsReceiptRepository _goodsReceiptRepo;
    private readonly IBillRepository _billRepo;

    /// <summary>Cost restatement rewrites many ledger rows and then journal entries — each is its own command with a long timeout,
    /// because ADO.NET's default 30 seconds is not enough on an ordinary-size company's data.</summary>
    private const int LongTimeout = 600;

    /// <summary>Below this, the stock ledger's unit-cost columns cannot hold restated costs — a rewrite would keep being rounded
    /// back to the old precision.</summary>
    private const int RequiredCostDecimals = 6;

    /// <summary>Differences below this are treated as rounding and left alone.</summary>
    private static readonly decimal Tolerance = 0.005m;

    /// <summary>Document types whose stock movements have an inventory journal.</summary>
    private static readonly string[] JournalDocTypes =
        ["Invoice", "DeliveryNote", "CreditNote", "InventoryAdjustment", "InventoryUsage", "BuildAssembly", "StockTransfer", "PackingRecord"];

    public InventoryCostRepostRepository(ITenantContext tenantContext, IGoodsReceiptRepository goodsReceiptRepo, IBillRepository billRepo)
        : base(tenantContext)
    {
        _goodsReceiptRepo = goodsReceiptRepo;
        _billRepo = billRepo;
    }

    /// <summary>
    /// Re-costs the whole stock ledger under the current costing methods, then restates the purchasing side (receiving journals,
    /// bills) and corrects every inventory-linked journal that disagrees with the ledger.
    /// </summary>
    public async Task<InventoryCostRepostResult> RunAsync(InventoryCostRepostRequest request)
    {
        if (!await IsUserAuthorizeAsync(request.UserId, AppActivity.Preference, RightType.Modify))
            throw new UnauthorizedAccessException("Not authorised to re-post inventory costs. The Preference Modify right is required.");

        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();

        // Fail before doing anything: on a cost column with fewer decimals every restated cost would be rounded
        // while still being reported as a success.
        int? unitCostScale = await cn.ExecuteScalarAsync<int?>(@"
SELECT NUMERIC_SCALE FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'TblStockLedger' AND COLUMN_NAME = 'UnitCost';");
        // NUMERIC_SCALE is null when the column is missing or not numeric, and that also stops the
        // run.
        if (unitCostScale is null || unitCostScale.Value < RequiredCostDecimals)
            throw new InvalidOperationException(
                $"Cost re-post needs stock costs with {RequiredCostDecimals} decimal places, but TblStockLedger.UnitCost has {unitCostScale?.ToString() ?? "no"} decimals. " +
                "Run Admin portal → Optimize Database for this company, then try again.");

        // Every step below shares this one transaction, so a dry run or a failure leaves the books
        // untouched.
        using var transaction = cn.BeginTransaction();
        try
        {
            var result = new InventoryCostRepostResult();

            // Everything from here is rewritten anyway. Adjustments recorded while it runs are newer than this point and
            // survive; clearing judges "now" by the database clock, so the comparison cannot drift between app servers.
            DateTime startedAt = await cn.ExecuteScalarAsync<DateTime>("SELECT UTC_TIMESTAMP();", null, transaction);
            // Without the queue table there is no marker to hold, and the queue clearing below is
            // skipped.
            bool hasQueue = await HoldAdjustingMarkAsync(cn, transaction);

            await ReverseCancelledDocumentsAsync(cn, transaction, request, result);

            // Price-difference splits from an earlier post are recomputed by the bill re-posts below.
            await cn.ExecuteAsync(
                "UPDATE `TblBillDetail` SET `PriceVarianceToAsset` = 0, `PriceVarianceToCogs` = 0 WHERE `PriceVarianceToAsset` <> 0 OR `PriceVarianceToCogs` <> 0;",
                transaction: transaction, commandTimeout: LongTimeout);

            await RecostStockLedgerAsync(cn, transaction, result, RecostScope.Full);

            // Restate the purchasing side after the re-cost, so its journals read the corrected ledger.
            await RepostPurchasesAsync(cn, transaction, result);

            await CorrectInventoryJournalsAsync(cn, transaction, request.PostingDate, result);

            // A full run has covered everything queued up to its own start; clear those rows so the table cannot grow unbounded.
            if (hasQueue)
            {
                // Marker rows carry negative ids and are left here. This connection's own marker
                // is removed on the next line.
                await cn.ExecuteAsync(
                    "DELETE FROM `TblCostAdjustmentQueue` WHERE `ItemId` > 0 AND `QueuedAt` <= @StartedAt;",
                    new { StartedAt = startedAt }, transaction);
                await ReleaseAdjustingMarkAsync(cn, transaction);
            }

            if (request.Commit)
            {
                await ActivityLogHelper.LogAsync(cn, transaction, "InventoryCostRepost", 0, "Run",
                    $"Inventory cost re-post: {result.StockRowsRecosted} stock rows re-costed, {result.DocumentsCorrected} documents corrected, " +
                    $"{result.CancelledDocumentsReversed} cancelled documents reversed, inventory change {result.TotalInventoryAdjustment:N2}.",
                    request.UserId);
                transaction.Commit();
                result.Committed = true;
            }
            else
            {
                // Dry run: everything above is discarded, nothing is written.
                transaction.Rollback();
            }
            return result;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            // The message is kept and the original exception rides along as the inner exception.
            throw new Exception(ex.Message, ex);
        }
    }

    // ================================================================== incremental cost adjustment

    /// <inheritdoc />
    public async Task<InventoryCostRepostResult> RunAdjustmentAsync(CostAdjustmentRequest request)
    {
        if (!await IsUserAuthorizeAsync(request.UserId, AppActivity.Preference, RightType.Modify))
            throw new UnauthorizedAccessException("Not authorised to adjust inventory costs. The Preference Modify right is required.");
        // Interactive callers wait up to 30 seconds for the lock. A null result means it stayed
        // busy.
        return await AdjustAsync(request.FromDate, request.Commit, request.UserId, waitForLock: true)
               ?? throw new InvalidOperationException("A cost adjustment is already running. Try again in a moment.");
    }

    /// <inheritdoc />
    public async Task<bool> RunPendingAdjustmentAsync()
    {
        using (var probe = DapperConnection())
        {
            try
            {
                // EXISTS yields 0 or 1, and only real item entries with positive ids count.
                if (await probe.ExecuteScalarAsync<int>("SELECT EXISTS (SELECT 1 FROM `TblCostAdjustmentQueue` WHERE `ItemId` > 0);") == 0)
                    return false;
            }
            catch (MySqlException) { return false; } // queue table not upgraded yet
        }
        // Produces no audit row and no error when another server (or an interactive adjustment) holds the lock —
        // the entries stay queued and the next scheduled pass picks them up.
        return (await AdjustAsync(fromDate: null, commit: true, userId: 0, waitForLock: false))?.Committed == true;
    }

    /// <inheritdoc />
    public async Task<CostAdjustmentStatus> GetAdjustmentStatusAsync()
    {
        using var cn = DapperConnection();
        var status = new CostAdjustmentStatus
        {
            TriggersInstalled = await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM information_schema.TRIGGERS
WHERE TRIGGER_SCHEMA = DATABASE() AND TRIGGER_NAME LIKE 'trg_StockLedger_CostQueue_%';") == 3
        };
        // Without the queue table only the trigger flag is filled in.
        if (!await QueueTableExistsAsync(cn)) return status;

        status.Pending = (await cn.QueryAsync<CostAdjustmentQueueRow>(@"
SELECT q.`ItemId`, i.`ItemCode`, i.`ItemName`, q.`FromDate`, q.`QueuedAt`
FROM `TblCostAdjustmentQueue` q
LEFT JOIN `TblItem` i ON i.`ItemId` = q.`ItemId`
WHERE q.`ItemId` > 0
ORDER BY q.`FromDate`, i.`ItemName`;")).ToList();
        return status;
    }

    /// <param name="waitForLock">False = do not queue behind another adjustment run (scheduler / process path), so two
    /// concurrent passes can never restate the same costs twice; returns null when the lock is busy.</param>
    private async Task<InventoryCostRepostResult?> AdjustAsync(DateTime? fromDate, bool commit, int userId, bool waitForLock)
    {
        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
        if (!await QueueTableExistsAsync(cn))
            throw new InvalidOperationException(
                "Cost adjustment needs the cost adjustment queue (table TblCostAdjustmentQueue), which this company's database does not have yet. " +
                "Run Admin portal → Optimize Database for this company with the current version, then try again.");

        // One adjustment per tenant database at a time, across all servers and processes.
        string lockName = await cn.ExecuteScalarAsync<string>("SELECT CONCAT('fiscal_cost_adjust_', DATABASE());");
        // GET_LOCK returns 1 only when the lock is taken. A timeout (0) or an error (NULL) both
        // count as busy, so the caller gets null and nothing is touched.
        if (await cn.ExecuteScalarAsync<int?>("SELECT GET_LOCK(@Name, @Wait);", new { Name = lockName, Wait = waitForLock ? 30 : 0 }) != 1)
            return null;

        try
        {
            using var transaction = cn.BeginTransaction();
            try
            {
                var result = new InventoryCostRepostResult();
                var queued = (await cn.QueryAsync<CostAdjustmentQueueRow>(
                    "SELECT `ItemId`, `FromDate`, `QueuedAt` FROM `TblCostAdjustmentQueue` WHERE `ItemId` > 0;", transaction: transaction)).ToList();
                // This rolls back before returning. The lock is still released in finally.
                if (fromDate == null && queued.Count == 0) { transaction.Rollback(); return result; } // nothing queued

                // Own edits to item costs / the cost setting / stocking-unit conversions must not re-queue themselves.
                await HoldAdjustingMarkAsync(cn, transaction);

                // Without an explicit date, the run starts from the earliest queued change.
                DateTime from = fromDate?.Date ?? queued.Min(q => q.FromDate).Date;

                // Stock in a closed period is never restated.
                var closedUpTo = await BooksClosingGuard.GetClosedUpToAsync(cn, transaction);
                // For example, books closed up to day D mean the run restates from D+1, and the
                // queued changes in the closed period are not applied.
                if (closedUpTo.HasValue && from <= closedUpTo.Value.Date)
                {
                    from = closedUpTo.Value.Date.AddDays(1);
                    result.Notes.Add($"Books are closed up to {closedUpTo.Value:dd-MMM-yyyy}: costs before that date were not changed.");
                }

                // Only items whose history actually involves a queued back-dated change are restated, plus — transitively — anything made
                // from those items (an assembly built later costs off the assembled parts).
                HashSet<int>? items = fromDate == null
                    ? await LinkedItemsAsync(cn, transaction, queued.Select(q => q.ItemId), from)
                    : null;
                HashSet<(string RefType, int RefTrId)>? changed = await RecostStockLedgerAsync(cn, transaction, result,
                    new RecostScope { ItemIds = items, FromDate = from, RebuildReceiptCosts = false });

                // With no posting date, corrections are dated at each document's own stock date.
                await CorrectInventoryJournalsAsync(cn, transaction, null, result, onlyDocs: changed, narrationPrefix: "Cost adjustment");

                // Clear only the entries this run read and covered; an entry re-queued while it ran carries a later QueuedAt and stays.
                var covered = fromDate == null ? queued : queued.Where(q => q.FromDate.Date >= from).ToList();
                if (covered.Count > 0)
                {
                    // Dapper runs this once per element of the list. The QueuedAt bound means a
                    // row re-queued after it was read carries a later time and survives.
                    await cn.ExecuteAsync(
                        "DELETE FROM `TblCostAdjustmentQueue` WHERE `ItemId` = @ItemId AND `QueuedAt` <= @QueuedAt;",
                        covered.Select(q => new { q.ItemId, q.QueuedAt }).ToList(), transaction);
                }
                // The next scheduled/manual pass picks up anything queued while this ran.

                await ReleaseAdjustingMarkAsync(cn, transaction);

                result.Notes.Add(items == null
                    ? $"All items re-costed from {from:dd-MMM-yyyy}."
                    : $"{items.Count} item(s) re-costed from {from:dd-MMM-yyyy} (back-dated changes, and items made from them).");
                if (commit)
                {
                    await ActivityLogHelper.LogAsync(cn, transaction, "InventoryCostAdjustment", 0, "Run",
                        $"Cost adjustment from {from:dd-MMM-yyyy}: {result.StockRowsRecosted} stock rows re-costed, {result.DocumentsCorrected} documents corrected, " +
                        $"inventory change {result.TotalInventoryAdjustment:N2}.", userId);
                    transaction.Commit();
                    result.Committed = true;
                }
                else
                {
                    transaction.Rollback();
                }
                return result;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
        finally
        {
            // RELEASE_LOCK only works in the session that took the lock, so it runs on this same
            // connection. It runs in finally, after the transaction has been committed or rolled
            // back, including on the early "nothing queued" return.
            await cn.ExecuteScalarAsync<int?>("SELECT RELEASE_LOCK(@Name);", new { Name = lockName });
        }
    }

    /// <summary>Items whose cost re-computation the seed items require, transitively: any item in the same assembly build or packing
    /// record as a changed item (from the given date on) joins the set, and so does anything linked to *those*.</summary>
    private static async Task<HashSet<int>> LinkedItemsAsync(IDbConnection cn, IDbTransaction transaction, IEnumerable<int> seed, DateTime from)
    {
        // The set only grows, and the number of items is finite, so the loop ends. Each pass
        // re-queries with the whole set. For example, A built together with B adds B. B packed
        // with C adds C on the next pass. A pass that adds nothing stops the loop.
        var items = seed.ToHashSet();
        while (true)
        {
            var linked = await cn.QueryAsync<int>(@"
SELECT DISTINCT o.`ItemId`
FROM `TblStockLedger` d
INNER JOIN `TblStockLedger` o ON o.`RefType` = d.`RefType` AND o.`RefTrId` = d.`RefTrId`
WHERE d.`RefType` IN ('BuildAssembly', 'PackingRecord') AND d.`ItemId` IN @Items AND d.`TranDate` >= @From;",
                new { Items = items.ToList(), From = from }, transaction, commandTimeout: LongTimeout);
            int added = 0;
            foreach (int item in linked)
                if (items.Add(item)) added++;
            if (added == 0) break;
        }
        return items;
    }

    /// <summary>Writes this connection's marker row into the cost adjustment queue while the run's own changes are written;
    /// returns false when the queue table does not exist yet.</summary>
    private static async Task<bool> HoldAdjustingMarkAsync(IDbConnection cn, IDbTransaction transaction)
    {
        if (!await QueueTableExistsAsync(cn, transaction)) return false;
        // The marker uses the negative connection id as its ItemId. Every read or delete of real
        // entries filters on ItemId > 0, so a marker is never processed as an item. A repeated
        // hold on the same connection only refreshes QueuedAt.
        await cn.ExecuteAsync(@"
INSERT INTO `TblCostAdjustmentQueue` (`ItemId`, `FromDate`) VALUES (-CONNECTION_ID(), CURDATE())
ON DUPLICATE KEY UPDATE `QueuedAt` = UTC_TIMESTAMP();", transaction: transaction);
        return true;
    }

    /// <summary>
    /// This deletes only this connection's marker, never another run's or an item entry.
    /// </summary>
    private static Task ReleaseAdjustingMarkAsync(IDbConnection cn, IDbTransaction transaction) =>
        cn.ExecuteAsync("DELETE FROM `TblCostAdjustmentQueue` WHERE `ItemId` = -CONNECTION_ID();", transaction: transaction);

    private static async Task<bool> QueueTableExistsAsync(IDbConnection cn, IDbTransaction? transaction = null) =>
        await cn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'TblCostAdjustmentQueue';",
            transaction: transaction) > 0;

    /// <summary>
    /// Settles the journal still carried by a cancelled document. In delete mode the journal is removed, unless a bank reconciliation
    /// covers one of its lines — then, as in reverse mode, it is reversed on the given date. Returns false when nothing was settled.
    /// </summary>
    private async Task<bool> SettleCancelledJournalAsync(IDbConnection cn, IDbTransaction transaction, bool deleteMode,
        string refType, int id, DateTime date, string narration)
    {
        if (deleteMode)
        {
            // Groups of the journal that still carry a balance, and lines a bank reconciliation has covered.
            var (inventoryMoving, reconciled) = await cn.QuerySingleAsync<(int InventoryMoving, int Reconciled)>(@"
SELECT
  (SELECT COUNT(*) FROM (
      SELECT 1 FROM `TblJournalEntry` WHERE `RefType` = @RefType AND `RefTrId` = @Id
      GROUP BY `AccId`, `BranchId`, `ItemId`, `ClientId`, `ProjectId`
      HAVING ROUND(SUM(`DrAmount`) - SUM(`CrAmount`), 4) <> 0) x),
  (SELECT COUNT(*) FROM `TblJournalEntry` WHERE `RefType` = @RefType AND `RefTrId` = @Id AND `ReconciliationId` IS NOT NULL);",
                new { RefType = refType, Id = id }, transaction);
            // Zero means every account group of the journal already nets to nil, as after an
            // earlier reversal.
            if (inventoryMoving == 0) return false; // nothing left to settle
            if (reconciled == 0)
            {
                await ClearJournalEntriesAsync(cn, transaction, refType, id, "cancelled");
                return true;
            }
        }
        // This is reached in reverse mode, or when a line is reconciled. It counts as settled only
        // when the reversal reports a positive count.
        return await ReverseJournalAsync(cn, transaction, refType, id, date, narration) > 0;
    }

    private async Task ReverseCancelledDocumentsAsync(IDbConnection cn, IDbTransaction transaction, InventoryCostRepostRequest request, InventoryCostRepostResult result)
    {
        // Reversals without a posting date are dated today.
        DateTime date = request.PostingDate ?? DateTime.Today;
        var cancelMode = await GetCancelJournalModeAsync(cn, transaction);
        bool deleteMode = cancelMode == CancelJournalMode.Delete;

        // Sales first.
        var invoices = await cn.QueryAsync<(int Id, string FullVchNo)>(
            "SELECT `Id`, `FullVchNo` FROM `TblInvoiceMaster` WHERE `Status` IN @Statuses;",
            new { Statuses = new[] { (int)InvoiceStatus.Cancelled, (int)InvoiceStatus.Void } }, transaction);
        foreach (var (invoiceId, vchNo) in invoices)
            if (await SettleCancelledJournalAsync(cn, transaction, deleteMode, "Invoice", invoiceId, date, $"Reversal - Invoice {vchNo} cancelled (re-post)"))
                result.CancelledDocumentsReversed++;

        var creditNotes = await cn.QueryAsync<(int Id, string FullVchNo)>(
            "SELECT `Id`, `FullVchNo` FROM `TblCreditNoteMaster` WHERE `Status` = @Void;",
            new { Void = (int)CreditNoteStatus.Void }, transaction);
        foreach (var (creditNoteId, vchNo) in creditNotes)
            if (await SettleCancelledJournalAsync(cn, transaction, deleteMode, "CreditNote", creditNoteId, date, $"Reversal - Credit Note {vchNo} cancelled (re-post)"))
                result.CancelledDocumentsReversed++;

        foreach (var (refType, sql, statuses) in new (string, string, int[])[]
        {
            ("Bill",        "SELECT `Id`, `FullVchNo` FROM `TblBillMaster` WHERE `Status` IN @Statuses;",        new[] { (int)BillStatus.Cancelled, (int)BillStatus.Void }),
            ("VendorCredit","SELECT `Id`, `FullVchNo` FROM `TblVendorCreditMaster` WHERE `Status` IN @Statuses;",new[] { (int)VendorCreditStatus.Void }),
            ("GoodsReceipt","SELECT `Id`, `FullVchNo` FROM `TblGoodsReceiptMaster` WHERE `Status` IN @Statuses;",new[] { (int)GoodsReceiptStatus.Void }),
            ("Expense",     "SELECT `Id`, `FullVchNo` FROM `TblExpense` WHERE `Status` IN @Statuses;",           new[] { (int)ExpenseStatus.Void }),
            ("JournalVoucher", "SELECT `Id`, `FullVchNo` FROM `TblJournalVoucherMaster` WHERE `Status` IN @Statuses;", new[] { (int)JournalVoucherStatus.Void })
        })
        {
            var rows = await cn.QueryAsync<(int Id, string FullVchNo)>(sql, new { Statuses = statuses }, transaction);
            foreach (var (id, vchNo) in rows)
                if (await SettleCancelledJournalAsync(cn, transaction, deleteMode, refType, id, date, $"Reversal - {vchNo} cancelled (re-post)"))
                    result.CancelledDocumentsReversed++;
        }
        if (result.CancelledDocumentsReversed > 0)
            result.Notes.Add(deleteMode
                ? $"{result.CancelledDocumentsReversed} cancelled document(s) still carried their journal; it is deleted (reversed on {date:dd-MMM-yyyy} where it is in a completed bank reconciliation)."
                : $"{result.CancelledDocumentsReversed} cancelled document(s) still carried their journal; it is reversed on {date:dd-MMM-yyyy}.");

        // Balance rows whose journal entry no longer exists are removed.
        result.OrphanBalanceRowsRemoved = await cn.ExecuteAsync(@"
DELETE ab FROM `TblAccountBalance` ab
LEFT JOIN `TblJournalEntry` je ON je.`Id` = ab.`TrId`
WHERE je.`Id` IS NULL;", transaction: transaction, commandTimeout: LongTimeout);
        if (result.OrphanBalanceRowsRemoved > 0)
            result.Notes.Add($"{result.OrphanBalanceRowsRemoved} account balance row(s) without a journal entry (from cancelled expenses/journal vouchers) are removed.");
    }

    /// <summary>Goods receipts first, then open bills that take lines from them — both re-posted in full, in one transaction.</summary>
    private async Task RepostPurchasesAsync(IDbConnection cn, IDbTransaction transaction, InventoryCostRepostResult result)
    {
        // Receipts are re-posted oldest first, by voucher time and then id.
        var receiptIds = await cn.QueryAsync<int>(
            "SELECT `Id` FROM `TblGoodsReceiptMaster` ORDER BY `VchDateTime`, `Id`;", transaction: transaction, commandTimeout: LongTimeout);
        foreach (int receiptId in receiptIds)
        {
            await _goodsReceiptRepo.PostReceiptJournalAsync(cn, transaction, receiptId);
            result.GoodsReceiptsReposted++;
        }

        // Only open bills with lines taken from a goods receipt are re-posted.
        var billIds = await cn.QueryAsync<int>(@"
SELECT DISTINCT bm.`Id`
FROM `TblBillMaster` bm
INNER JOIN `TblBillDetail` bd ON bd.`BillId` = bm.`Id` AND bd.`SourceGoodsReceiptDetailId` IS NOT NULL
WHERE bm.`Status` = @Open
ORDER BY bm.`Id`;", new { Open = (int)BillStatus.Open }, transaction, commandTimeout: LongTimeout);
        foreach (int billId in billIds)
        {
            await _billRepo.RepostAccountingAsync(cn, transaction, billId);
            result.BillsReposted++;
        }

        if (result.BillsReposted > 0)
            result.Notes.Add("Bill price differences are split using the stock on hand today (stock already used goes to COGS).");
    }

    /// <summary>Walks every ledger movement in chronological order, replays FIFO lot consumption under the current method, and rewrites the unit cost.
    /// Returns the documents whose stock rows changed.</summary>
    private async Task<HashSet<(string RefType, int RefTrId)>> RecostStockLedgerAsync(IDbConnection cn, IDbTransaction transaction, InventoryCostRepostResult result,
        RecostScope scope)
    {
        string itemFilter = scope.ItemIds != null ? "WHERE `ItemId` IN @ItemIds" : "";
        var rows = (await cn.QueryAsync<LedgerRow>(@"
SELECT `Id`, `ItemId`, `WarehouseId`, `BaseQty`, `Flow`, `BatchNumber`, `UnitCost`, `TranDate`, `RefType`, `RefTrId`, `RefDtlId`, `StockStatus`
FROM `TblStockLedger`
" + itemFilter + @"
ORDER BY `TranDate`, `Id`;", new { ItemIds = scope.ItemIds?.ToList() }, transaction, commandTimeout: LongTimeout)).ToList();
        result.StockRowsScanned = rows.Count;
        // With no rows, no document is reported as changed and StockRowsRecosted keeps its prior
        // value.
        if (rows.Count == 0) return [];

        bool rebuild = scope.RebuildReceiptCosts;
        DateTime? fromDate = scope.FromDate?.Date;

        // Side tables the per-row cost lookups need — bill/receipt lines carry today's price build-up.
        var billCost = rebuild ? await LineCostMapAsync(cn, transaction, "TblBillDetail", "TblBillMaster", "BillId") : new();
        var grCost = rebuild ? await LineCostMapAsync(cn, transaction, "TblGoodsReceiptDetail", "TblGoodsReceiptMaster", "GoodsReceiptId") : new();
        var vendorCreditCost = rebuild ? await LineCostMapAsync(cn, transaction, "TblVendorCreditDetail", "TblVendorCreditMaster", "VendorCreditId") : new();
        var adjustmentCost = rebuild
            ? (await cn.QueryAsync<(int Id, decimal Cost)>(@"
SELECT ad.`Id`, ad.`Rate` / COALESCE(NULLIF(iu.`Pack`, 0), 1) AS Cost
FROM `TblInventoryAdjustmentDetail` ad
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = ad.`ItemId` AND iu.`UnitId` = ad.`UnitId`
WHERE ad.`Rate` > 0;", transaction: transaction, commandTimeout: LongTimeout)).ToDictionary(r => r.Id, r => r.Cost)
            : new();
        // A credit note line returns the goods of the sales line it credits: the delivery note line behind the invoice, else the invoice line.
        var creditNoteSource = (await cn.QueryAsync<(int Id, int InvoiceDetailId, int? DnDetailId)>(
            @"
SELECT cd.`Id`, id.`Id` AS InvoiceDetailId, id.`SourceDeliveryNoteDetailId` AS DnDetailId
FROM `TblCreditNoteDetail` cd
INNER JOIN `TblInvoiceDetail` id ON id.`Id` = cd.`SourceInvoiceDetailId`;",
            transaction: transaction, commandTimeout: LongTimeout)).ToDictionary(
                r => r.Id, r => r.DnDetailId.HasValue ? ("DeliveryNote", r.DnDetailId.Value) : ("Invoice", r.InvoiceDetailId));

        // The landed-cost value allocated to each receipt row, added on top of that row's own unit cost.
        var landedValueByRow = rebuild
            ? await LandedCostByReceiptRowAsync(cn, transaction, rows)
            : new();

        var itemCost = (await cn.QueryAsync<(int ItemId, decimal ItemCost)>(
            "SELECT `ItemId`, `ItemCost` FROM `TblItem`;", transaction: transaction)).ToDictionary(r => r.ItemId, r => r.ItemCost);

        // Costing methods are loaded once and asked per item and date while the rows are replayed.
        var costing = await CostingMethodSettings.LoadAllAsync(cn, transaction);
        var vendorCreditKeys = await StockCosting.GetVendorCreditSourceKeysAsync(cn, transaction, null);

        // Lots are owned by their receipt: each (item, warehouse, batch, status) gets its own FIFO book.
        var fifo = new Dictionary<(int ItemId, int WarehouseId, string Batch, int Status), FifoLayerBook>();
        // Per-item + warehouse + lot running book (receipt value, carried).
        var state = new Dictionary<(int ItemId, int WarehouseId, string Batch, int Status), CostState>();
        // Per-item receipted cost: the last-resort cost for an issue with no valued stock left.
        var itemReceipts = new Dictionary<int, (decimal Qty, decimal Value)>();
        // Value issued and quantity received per document: an assembly build or packing record receives what it issued.
        var issuedValue = new Dictionary<(string RefType, int RefTrId), decimal>();
        // Received quantities are totalled from all rows up front, but issued value only builds up
        // as rows are replayed. A build or packing receipt row must therefore sort after its issue
        // rows in (TranDate, Id) order, or it finds no issued value and falls back.
        var receivedQty = rows.Where(r => r.Flow == 1).GroupBy(r => (r.RefType, r.RefTrId)).ToDictionary(g => g.Key, g => g.Sum(r => r.BaseQty));
        // Rows already replayed, per document, and the invoice/delivery-note issue rows per sales line.
        var rowsByDocument = new Dictionary<(string RefType, int RefTrId), List<LedgerRow>>();
        var salesRowsBySource = new Dictionary<(string Type, int DetailId), List<LedgerRow>>();

        // Average cost of the lot when no positive cost was resolved, else the item's receipted average, else the item's own cost.
        decimal FallbackCost(LedgerRow row)
        {
            if (state.TryGetValue((row.ItemId, row.WarehouseId, row.BatchNumber ?? "", row.StockStatus), out var held))
            {
                if (held.Qty > 0 && held.Value > 0) return held.Value / held.Qty;
                if (held.LastCost > 0) return held.LastCost;
            }
            if (itemReceipts.TryGetValue(row.ItemId, out var receipts) && receipts.Qty > 0 && receipts.Value > 0)
                return receipts.Value / receipts.Qty;
            return itemCost.GetValueOrDefault(row.ItemId);
        }

        // Rows before the adjustment date never change; others change when their cost moved by more than the column's precision.
        bool IsChanged(LedgerRow row)
        {
            if (fromDate.HasValue && row.TranDate < fromDate.Value) return false;
            // The threshold equals the sixth decimal that the cost column is required to hold.
            // Rows with no stored cost are always written.
            return !row.UnitCost.HasValue || Math.Abs(row.UnitCost.Value - row.NewCost) > 0.000001m;
        }

        foreach (var r in rows)
        {
            decimal? cost = null;
            // The suffix test is ordinal, so only the exact "Cancel" ending marks a cancellation.
            bool isCancel = r.RefType.EndsWith("Cancel", StringComparison.Ordinal);
            bool beforeFrom = fromDate.HasValue && r.TranDate < fromDate.Value;
            if (beforeFrom)
                cost = r.UnitCost; // before the cost-change date the movement keeps the cost it carried
            else if (isCancel)
            {
                // A cancellation moves the goods back at the cost its source document moved them at.
                string sourceType = r.RefType[..^"Cancel".Length];
                // Only rows already replayed are in rowsByDocument. A cancellation that sorts
                // before its source document finds nothing, keeps a null cost and takes the
                // fallback cost.
                if (rowsByDocument.TryGetValue((sourceType, r.RefTrId), out var sourceRows))
                {
                    var matching = sourceRows.Where(o => o.Flow == -r.Flow && o.ItemId == r.ItemId && (o.BatchNumber ?? "") == (r.BatchNumber ?? "")).ToList();
                    // The same source detail line is preferred. Otherwise any row of the source
                    // with the opposite flow, the same item and the same batch is averaged.
                    cost = AverageCost(matching.Where(o => o.RefDtlId == r.RefDtlId)) ?? AverageCost(matching);
                }
            }
            else if (r.Flow == 1)
            {
                switch (r.RefType)
                {
                    case "Bill":
                        cost = rebuild
                            ? (r.RefDtlId.HasValue && billCost.TryGetValue(r.RefDtlId.Value, out decimal billLineCost) ? billLineCost : r.UnitCost)
                            : r.UnitCost;
                        break;
                    case "GoodsReceipt":
                        cost = rebuild
                            ? (r.RefDtlId.HasValue && grCost.TryGetValue(r.RefDtlId.Value, out decimal receiptLineCost) ? receiptLineCost : r.UnitCost)
                            : r.UnitCost;
                        break;
                    case "InventoryAdjustment":
                        // An increase is the rate over the packing; without one the row falls back to the held cost.
                        cost = rebuild
                            ? (r.RefDtlId.HasValue && adjustmentCost.TryGetValue(r.RefDtlId.Value, out decimal adjustmentLineCost) ? adjustmentLineCost : default(decimal?))
                            : r.UnitCost;
                        break;
                    case "PackingRecord":
                    case "BuildAssembly":
                        // Packing detail rows keep their stored cost. Only the header row, without
                        // a detail id, receives the issued value.
                        if (r.RefType == "PackingRecord" && r.RefDtlId.HasValue) { cost = r.UnitCost; break; } // packing detail rows keep their cost
                        // The made item receives the value its document issued, spread over the quantity received.
                        decimal received = receivedQty.GetValueOrDefault((r.RefType, r.RefTrId));
                        decimal issued = issuedValue.GetValueOrDefault((r.RefType, r.RefTrId));
                        cost = received > 0 && issued > 0 ? issued / received : null;
                        break;
                    case "StockTransfer":
                        if (rowsByDocument.TryGetValue(("StockTransfer", r.RefTrId), out var transferRows))
                        {
                            var transferIssues = transferRows.Where(o => o.Flow == -1 && o.ItemId == r.ItemId).ToList();
                            // A receipt is matched first to issues of the same line and batch,
                            // then of the same line, then of any issue of the item in the
                            // transfer.
                            cost = AverageCost(transferIssues.Where(o => o.RefDtlId == r.RefDtlId && (o.BatchNumber ?? "") == (r.BatchNumber ?? "")))
                                ?? AverageCost(transferIssues.Where(o => o.RefDtlId == r.RefDtlId))
                                ?? AverageCost(transferIssues);
                        }
                        break;
                    case "CreditNote":
                        // A returned sale comes back at the cost the sales line issued it at.
                        if (r.RefDtlId.HasValue && creditNoteSource.TryGetValue(r.RefDtlId.Value, out var source) && salesRowsBySource.TryGetValue(source, out var salesRows))
                            cost = AverageCost(salesRows.Where(o => (o.BatchNumber ?? "") == (r.BatchNumber ?? ""))) ?? AverageCost(salesRows);
                        break;
                    default:
                        cost = r.UnitCost;
                        break;
                }

                // Landed cost is added per unit of the receipt row, and only when a base cost was
                // resolved. For example, 50.00 allocated to 10 units adds 5.00.
                if (cost.HasValue && landedValueByRow.TryGetValue(r.Id, out decimal landed) && r.BaseQty > 0)
                    cost += landed / r.BaseQty;
            }
            else if (r.RefType == "VendorCredit")
                cost = rebuild
                    ? (r.RefDtlId.HasValue && vendorCreditCost.TryGetValue(r.RefDtlId.Value, out decimal vc) ? vc : default(decimal?))
                    : r.UnitCost;

            var key = (r.ItemId, r.WarehouseId, r.BatchNumber ?? "", r.StockStatus);
            // Under FIFO an issue takes from the oldest open lot; a new book opens with what the lot already holds.
            FifoLayerBook? book = null;
            // IsFifo is asked per row date, so an item can switch to FIFO partway through the
            // ledger. The book is opened lazily, and its single opening layer is whatever the
            // running-average state held for that lot at that moment.
            if (costing.IsFifo(r.ItemId, r.TranDate) && !fifo.TryGetValue(key, out book))
            {
                state.TryGetValue(key, out var carried);
                fifo[key] = book = FifoLayerBook.Opening(carried?.Qty ?? 0, carried?.Value ?? 0);
            }

            if (book != null && r.Flow == -1)
            {
                // A zero or negative resolved cost is treated like a missing one.
                decimal issuedCost = book.Issue(r.BaseQty, cost is > 0 ? cost.Value : FallbackCost(r),
                    StockCosting.SourceLayerKey(r.RefType, r.RefTrId, r.RefDtlId, vendorCreditKeys));
                // The value returned by Issue is treated as the total for the whole quantity. For
                // example, 26.00 returned for 10 units gives a row cost of 2.60. Without a
                // positive resolved cost and with zero quantity, the row falls back to the held
                // cost.
                r.NewCost = Math.Round(cost is > 0 ? cost.Value : (r.BaseQty > 0 ? issuedCost / r.BaseQty : FallbackCost(r)), 6);
            }
            else
            {
                r.NewCost = Math.Round(cost is > 0 ? cost.Value : FallbackCost(r), 6);
                // A row before the adjustment date also lays its layer down at the cost it carried.
                if (beforeFrom && r.UnitCost.HasValue) r.NewCost = r.UnitCost.Value;
                // A layer is added for every non-issue row, including rows dated before the
                // adjustment.
                if (book != null) book.Add(r.BaseQty, r.NewCost, FifoLayerBook.LayerKey(r.RefType, r.RefTrId, r.RefDtlId), null);
            }
            // This repeats the rule above for the issue branch too. A movement before the
            // adjustment date always keeps its stored cost, even though its FIFO issue above still
            // consumed layers so the book stays in step with later rows.
            if (beforeFrom && r.UnitCost.HasValue) r.NewCost = r.UnitCost.Value;

            if (!state.TryGetValue(key, out var lot)) state[key] = lot = new CostState();
            if (r.Flow == 1)
            {
                lot.Qty += r.BaseQty;
                lot.Value += r.BaseQty * r.NewCost;
                lot.LastCost = r.NewCost;
                var (qty, val) = itemReceipts.GetValueOrDefault(r.ItemId);
                // This total spans all warehouses and batches of the item and is used only as the
                // second fallback.
                itemReceipts[r.ItemId] = (qty + r.BaseQty, val + r.BaseQty * r.NewCost);
            }
            else
            {
                lot.Qty -= r.BaseQty;
                lot.Value -= r.BaseQty * r.NewCost;
                // With the lot at zero or below, its value is reset to quantity × this issue's
                // cost. For example, a lot at -2 after an issue at 5.00 holds -10.00, so no value
                // is left over from earlier receipts to skew the next average.
                if (lot.Qty <= 0) lot.Value = lot.Qty * r.NewCost;
                // Every outgoing row adds to its document's issued value. Only builds and packing
                // records read it back.
                issuedValue[(r.RefType, r.RefTrId)] = issuedValue.GetValueOrDefault((r.RefType, r.RefTrId)) + r.BaseQty * r.NewCost;
                if ((r.RefType == "Invoice" || r.RefType == "DeliveryNote") && r.RefDtlId.HasValue)
                {
                    // Sales rows are indexed by sales detail line, so a later credit note can find
                    // the cost its line issued at.
                    if (!salesRowsBySource.TryGetValue((r.RefType, r.RefDtlId.Value), out var salesList))
                        salesRowsBySource[(r.RefType, r.RefDtlId.Value)] = salesList = [];
                    salesList.Add(r);
                }
            }
            if (!rowsByDocument.TryGetValue((r.RefType, r.RefTrId), out var list))
                rowsByDocument[(r.RefType, r.RefTrId)] = list = [];
            list.Add(r);
        }

        // Only rows that actually moved are written, which keeps the update and the returned
        // document set small.
        var changedRows = rows.Where(IsChanged).ToList();
        if (changedRows.Count > 0)
            await cn.ExecuteAsync("UPDATE `TblStockLedger` SET `UnitCost` = @Cost WHERE `Id` = @Id;",
                changedRows.Select(r => new { r.Id, Cost = r.NewCost }), transaction, commandTimeout: LongTimeout);
        result.StockRowsRecosted = changedRows.Count;

        // A cancellation's change belongs to the document it cancels.
        return changedRows
            .Select(r => (r.RefType.EndsWith("Cancel", StringComparison.Ordinal) ? r.RefType[..^"Cancel".Length] : r.RefType, r.RefTrId))
            .ToHashSet();
    }

    /// <summary>Quantity-weighted average of the re-costed rows, or null when they hold no quantity.</summary>
    private static decimal? AverageCost(IEnumerable<LedgerRow> source)
    {
        var list = source.ToList();
        decimal qty = list.Sum(x => x.BaseQty);
        // A total quantity of zero or below yields null, so callers fall through to their next
        // source.
        if (!(qty > 0)) return null;
        // For example, 4 units at 2.00 and 6 at 3.00 average 2.60.
        return list.Sum(x => x.BaseQty * x.NewCost) / qty;
    }

    /// <summary>Open landed-cost allocations to inventory, mapped to the bill or goods-receipt row they were allocated to
    /// (the matching batch first, else the line's first row).</summary>
    private static async Task<Dictionary<long, decimal>> LandedCostByReceiptRowAsync(IDbConnection cn, IDbTransaction transaction, List<LedgerRow> rows)
    {
        var allocations = await cn.QueryAsync<(int TargetBillDetailId, int? GrDetailId, string? BatchNumber, decimal Value)>(@"
SELECT lcd.`TargetBillDetailId`, bd.`SourceGoodsReceiptDetailId` AS GrDetailId, lcd.`BatchNumber`,
       lcd.`AmountToAsset` * COALESCE(NULLIF(sb.`ExchangeRate`, 0), 1) AS Value
FROM `TblLandedCostAllocationDetail` lcd
INNER JOIN `TblLandedCostAllocation` lca ON lca.`Id` = lcd.`AllocationId` AND lca.`Status` = @Open
INNER JOIN `TblBillMaster` sb ON sb.`Id` = lca.`SourceExpenseBillId`
INNER JOIN `TblBillDetail` bd ON bd.`Id` = lcd.`TargetBillDetailId`
WHERE lcd.`AmountToAsset` > 0;",
            new { Open = (int)LandedCostAllocationStatus.Open }, transaction, commandTimeout: LongTimeout);

        var receiptRows = rows.Where(r => r.Flow == 1 && (r.RefType == "Bill" || r.RefType == "GoodsReceipt") && r.RefDtlId.HasValue)
            .ToLookup(r => (r.RefType, r.RefDtlId!.Value));

        var map = new Dictionary<long, decimal>();
        foreach (var a in allocations)
        {
            var candidates = receiptRows[("Bill", a.TargetBillDetailId)]
                .Concat(a.GrDetailId.HasValue ? receiptRows[("GoodsReceipt", a.GrDetailId.Value)] : Enumerable.Empty<LedgerRow>())
                .OrderBy(r => r.Id).ToList();
            // Several allocations on the same row add up.
            var row = candidates.FirstOrDefault(r => (r.BatchNumber ?? "") == (a.BatchNumber ?? "")) ?? candidates.FirstOrDefault();
            if (row != null) map[row.Id] = map.GetValueOrDefault(row.Id) + a.Value;
        }
        return map;
    }

    /// <summary>One bill/receipt line's view of today's price build-up: value paid ÷ quantity in stock units.</summary>
    private static async Task<Dictionary<int, decimal>> LineCostMapAsync(IDbConnection cn, IDbTransaction transaction, string detailTable, string masterTable, string masterKey)
    {
        var sql = $@"
SELECT d.`Id`, d.`LineTaxableAmount` * COALESCE(NULLIF(m.`ExchangeRate`, 0), 1) / (d.`Qty` * COALESCE(NULLIF(iu.`Pack`, 0), 1)) AS Cost
FROM `{detailTable}` d
INNER JOIN `{masterTable}` m ON m.`Id` = d.`{masterKey}`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
WHERE d.`Qty` <> 0;";
        return (await cn.QueryAsync<(int Id, decimal Cost)>(sql, transaction: transaction, commandTimeout: LongTimeout))
            .ToDictionary(r => r.Id, r => r.Cost);
    }

    /// <summary>
    /// Posts a corrective journal for every document whose inventory journal no longer agrees with the (re-costed) stock ledger.
    /// With <paramref name="onlyDocs"/> set, only those documents are corrected: the cost adjustment passes the documents it changed.
    /// </summary>
    private async Task CorrectInventoryJournalsAsync(IDbConnection cn, IDbTransaction transaction, DateTime? postingDate, InventoryCostRepostResult result,
        HashSet<(string RefType, int RefTrId)>? onlyDocs = null, string narrationPrefix = "Cost re-post")
    {
        // An empty set means the caller changed nothing, so there is nothing to correct. Null
        // means every document is checked.
        if (onlyDocs is { Count: 0 }) return;

        // Cancellation rows in the stock ledger count toward the document they cancel.
        string[] types = [.. JournalDocTypes, .. JournalDocTypes.Select(t => t + "Cancel")];
        // This pre-filter uses only the document ids, ignoring the type, so it can let in other
        // documents with the same id. The exact (type, id) pairs are enforced when the keys are
        // built below.
        var docIds = onlyDocs?.Select(d => d.RefTrId).Distinct().ToList();
        string stockFilter = docIds != null ? "AND sl.`RefTrId` IN @DocIds" : "";
        string journalIdFilter = docIds != null ? "AND je.`RefTrId` IN @DocIds" : "";

        // The length minus 6 strips the "Cancel" suffix, matching the C# stripping in the re-cost
        // step, so cancellations net against their source document.
        var expected = (await cn.QueryAsync<DocItemValue>(@"
SELECT CASE WHEN sl.`RefType` LIKE '%Cancel' THEN LEFT(sl.`RefType`, CHAR_LENGTH(sl.`RefType`) - 6) ELSE sl.`RefType` END AS RefType,
       sl.`RefTrId`, sl.`ItemId`, w.`BranchId`,
       SUM(sl.`Flow` * sl.`BaseQty` * COALESCE(sl.`UnitCost`, 0)) AS Amount,
       MAX(sl.`TranDate`) AS TranDate
FROM `TblStockLedger` sl
INNER JOIN `TblWarehouse` w ON w.`Id` = sl.`WarehouseId`
WHERE sl.`RefType` IN @Types " + stockFilter + @"
GROUP BY 1, sl.`RefTrId`, sl.`ItemId`, w.`BranchId`;", new { Types = types, DocIds = docIds }, transaction, commandTimeout: LongTimeout)).ToList();

        // What the item's inventory account currently carries per document, item and branch.
        var posted = (await cn.QueryAsync<DocItemValue>(@"
SELECT je.`RefType`, je.`RefTrId`, je.`ItemId`, je.`BranchId`,
       SUM(je.`DrAmount` - je.`CrAmount`) AS Amount,
       MAX(je.`TranDate`) AS TranDate
FROM `TblJournalEntry` je
INNER JOIN `TblItem` i ON i.`ItemId` = je.`ItemId`
WHERE je.`RefType` IN @Types AND je.`AccId` = i.`AccIdAsset` " + journalIdFilter + @"
GROUP BY je.`RefType`, je.`RefTrId`, je.`ItemId`, je.`BranchId`;", new { Types = JournalDocTypes, DocIds = docIds }, transaction, commandTimeout: LongTimeout)).ToList();

        var keys = expected.Select(e => (e.RefType, e.RefTrId, e.ItemId, e.BranchId))
            .Union(posted.Select(p => (p.RefType, p.RefTrId, p.ItemId, p.BranchId)))
            .Where(k => onlyDocs == null || onlyDocs.Contains((k.RefType, k.RefTrId)))
            .ToList();
        // Both queries group on the collapsed document type, document, item and branch. Each key
        // therefore occurs once, and building the dictionaries cannot hit a duplicate.
        var expectedMap = expected.ToDictionary(e => (e.RefType, e.RefTrId, e.ItemId, e.BranchId));
        var postedMap = posted.ToDictionary(p => (p.RefType, p.RefTrId, p.ItemId, p.BranchId));

        // QuerySingle throws unless exactly one preference row with Id 1 exists.
        var prefs = await cn.QuerySingleAsync<(int? AdjAcc, int? UsageAcc, int? ClearingAcc)>(@"
SELECT `AccIdInventoryAdjustment`, `AccIdInventoryUsage`, `AccIdInterBranchClearing` FROM `TblPreference` WHERE `Id` = 1;", transaction: transaction);
        var items = (await cn.QueryAsync<(int ItemId, string ItemName, int? AccIdAsset, int? AccIdCogs)>(
            "SELECT `ItemId`, `ItemName`, `AccIdAsset`, `AccIdCogs` FROM `TblItem`;", transaction: transaction)).ToDictionary(i => i.ItemId);
        var branches = (await cn.QueryAsync<(int Id, string Name)>("SELECT `Id`, `Name` FROM `TblBranch`;", transaction: transaction)).ToDictionary(b => b.Id, b => b.Name);
        var accounts = (await cn.QueryAsync<(int Id, string AccName)>("SELECT `Id`, `AccName` FROM `TblAccount`;", transaction: transaction)).ToDictionary(a => a.Id, a => a.AccName);
        // The filter on > 0 makes the null-forgiving unwrap below hold.
        var adjustmentAcc = (await cn.QueryAsync<(int Id, int? Acc)>(
            "SELECT `Id`, `AccIdInventoryAdjustmentOverride` FROM `TblInventoryAdjustment` WHERE `AccIdInventoryAdjustmentOverride` > 0;", transaction: transaction))
            .ToDictionary(a => a.Id, a => a.Acc!.Value);
        var usageAcc = (await cn.QueryAsync<(int Id, int? Acc)>(
            "SELECT `Id`, `AccId` FROM `TblInventoryUsage` WHERE `AccId` > 0;", transaction: transaction)).ToDictionary(a => a.Id, a => a.Acc!.Value);
        var documentNumbers = await DocumentNumbersAsync(cn, transaction);

        var correctionEntries = new List<JournalEntry>();
        var correctedDocs = new HashSet<(string RefType, int RefTrId)>();
        var missingAccounts = new HashSet<string>();
        foreach (var k in keys.OrderBy(k => k.RefType).ThenBy(k => k.RefTrId))
        {
            var exp = expectedMap.GetValueOrDefault(k);
            var pst = postedMap.GetValueOrDefault(k);
            // Both sides are rounded to 4 decimals before comparing. With the tolerance, a
            // difference under half a cent is left alone.
            decimal expectedAmount = Math.Round(exp?.Amount ?? 0, 4);
            decimal postedAmount = Math.Round(pst?.Amount ?? 0, 4);
            decimal diff = expectedAmount - postedAmount;
            if (Math.Abs(diff) < Tolerance) continue;

            // A skipped key is neither corrected nor counted. It only leaves a note, so the
            // inventory journal for that key stays as it was.
            if (!items.TryGetValue(k.ItemId, out var item) || (item.AccIdAsset ?? 0) <= 0) { missingAccounts.Add($"item #{k.ItemId} has no inventory account"); continue; }
            // Build assemblies and packing records have no account of their own here and post
            // against the general inventory-adjustment account. A document-level override wins
            // over the preference for adjustments and usages.
            int? counterAcc = k.RefType switch
            {
                "Invoice" or "DeliveryNote" or "CreditNote" => item.AccIdCogs,
                "InventoryAdjustment" => adjustmentAcc.TryGetValue(k.RefTrId, out var a) ? a : prefs.AdjAcc,
                "InventoryUsage" => usageAcc.TryGetValue(k.RefTrId, out var u) ? u : prefs.UsageAcc,
                "StockTransfer" => prefs.ClearingAcc,
                _ => prefs.AdjAcc
            };
            if ((counterAcc ?? 0) <= 0) { missingAccounts.Add(k.RefType is "Invoice" or "DeliveryNote" or "CreditNote" ? $"item '{item.ItemName}' has no COGS account" : $"no counter account for {k.RefType} (check Preferences)"); continue; }

            // Packing records are not in the number lookup, so they are always named by type and
            // id.
            string docNo = documentNumbers.GetValueOrDefault((k.RefType, k.RefTrId)) ?? $"{k.RefType} #{k.RefTrId}";
            // An explicit posting date wins. Otherwise the correction is dated at the latest stock
            // movement of the document, else the latest posted entry, else today.
            DateTime tranDate = postingDate ?? exp?.TranDate ?? pst?.TranDate ?? DateTime.Today;
            string narration = $"{narrationPrefix} - {docNo}";

            // A positive difference means the ledger holds more value than was posted. For
            // example, expected 120.00 against posted 100.00 gives a 20.00 debit to inventory and
            // a 20.00 credit to the counter account. A negative difference is mirrored.
            correctionEntries.Add(new JournalEntry { TranDate = tranDate, AccId = item.AccIdAsset!.Value,
                DrAmount = diff > 0 ? diff : 0, CrAmount = diff < 0 ? -diff : 0,
                RefType = k.RefType, RefTrId = k.RefTrId, Narration = narration, BranchId = k.BranchId, ItemId = k.ItemId });
            correctionEntries.Add(new JournalEntry { TranDate = tranDate, AccId = counterAcc!.Value,
                DrAmount = diff < 0 ? -diff : 0, CrAmount = diff > 0 ? diff : 0,
                RefType = k.RefType, RefTrId = k.RefTrId, Narration = narration, BranchId = k.BranchId, ItemId = k.ItemId });
            correctedDocs.Add((k.RefType, k.RefTrId));
            result.TotalInventoryAdjustment += diff;
            result.Corrections.Add(new InventoryCostCorrection
            {
                RefType = k.RefType, RefTrId = k.RefTrId, DocumentNo = docNo, ItemName = item.ItemName,
                BranchName = branches.GetValueOrDefault(k.BranchId), TranDate = tranDate,
                PostedAmount = postedAmount, ExpectedAmount = expectedAmount,
                CounterAccount = accounts.GetValueOrDefault(counterAcc.Value)
            });
        }

        if (correctionEntries.Count > 0)
            await PostJournalEntriesAsync1(cn, transaction, correctionEntries, true);
        result.DocumentsCorrected = correctedDocs.Count;
        foreach (string note in missingAccounts) result.Notes.Add($"Skipped: {note}.");
    }

    private static async Task<Dictionary<(string RefType, int RefTrId), string?>> DocumentNumbersAsync(IDbConnection cn, IDbTransaction transaction)
    {
        const string sql = @"
SELECT 'Invoice' AS RefType, `Id`, `FullVchNo` FROM `TblInvoiceMaster`
UNION ALL SELECT 'DeliveryNote', `Id`, `FullVchNo` FROM `TblDeliveryNoteMaster`
UNION ALL SELECT 'CreditNote', `Id`, `FullVchNo` FROM `TblCreditNoteMaster`
UNION ALL SELECT 'InventoryAdjustment', `Id`, `FullVchNo` FROM `TblInventoryAdjustment`
UNION ALL SELECT 'InventoryUsage', `Id`, `FullVchNo` FROM `TblInventoryUsage`
UNION ALL SELECT 'BuildAssembly', `Id`, `FullVchNo` FROM `TblBuildAssembly`
UNION ALL SELECT 'StockTransfer', `Id`, `FullVchNo` FROM `TblStockTransfer`;";
        return (await cn.QueryAsync<(string RefType, int Id, string FullVchNo)>(sql, transaction: transaction, commandTimeout: LongTimeout))
            .ToDictionary(r => (r.RefType, r.Id), r => (string?)r.FullVchNo);
    }

    /// <summary>
    /// Running quantity and value of one lot. LastCost is the latest receipt cost, used when the
    /// lot holds no positive value.
    /// </summary>
    private sealed class CostState { public decimal Qty, Value, LastCost; }

    /// <summary>What a re-cost run should restate: the whole ledger, or — for an incremental cost adjustment — only the
    /// affected items from a date on.</summary>
    private sealed class RecostScope
    {
        public HashSet<int>? ItemIds { get; init; }   // null = every item; otherwise just these items
        public DateTime? FromDate { get; init; }      // null = the whole ledger; otherwise rows before it keep their cost
        /// <summary>
        /// False keeps each receipt row's stored cost instead of deriving it from its document.
        /// </summary>
        public bool RebuildReceiptCosts { get; init; }

        /// <summary>A full re-post: every row re-derived, receipt costs rebuilt from their documents.</summary>
        public static RecostScope Full => new() { RebuildReceiptCosts = true };
    }

    private sealed class LedgerRow
    {
        public long Id { get; set; }
        public int ItemId { get; set; }
        public int WarehouseId { get; set; }
        public decimal BaseQty { get; set; }
        public int Flow { get; set; }
        public string RefType { get; set; } = "";
        public int RefTrId { get; set; }
        public int? RefDtlId { get; set; }
        public string? BatchNumber { get; set; }
        public decimal? UnitCost { get; set; }
        public DateTime TranDate { get; set; }
        public int StockStatus { get; set; }
        public decimal NewCost { get; set; }
    }

    private sealed class DocItemValue
    {
        public string RefType { get; set; } = "";
        public int RefTrId { get; set; }
        public int ItemId { get; set; }
        public int BranchId { get; set; }
        public decimal Amount { get; set; }
        public DateTime TranDate { get; set; }
    }
}
