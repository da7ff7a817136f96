using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Lib.Helpers;

/// <summary>Writes stock movements to <c>TblStockLedger</c> and reads the values they were posted at.
///
/// <para>Every ledger row carries a positive <c>BaseQty</c> (quantity in the item's base unit) with
/// <c>Flow</c> = 1 for stock in and -1 for stock out; <c>Qty</c>/<c>UnitId</c>/<c>Pack</c> keep the
/// document's own unit. <c>UnitCost</c> is the cost per BASE unit: a stock-in carries its receipt
/// cost, a stock-out the issue cost from <see cref="StockCosting"/> (moving average or FIFO).</para>
///
/// <para>Batch-tracked items post one row per batch. A stock-in that starts a batch marks its row
/// <c>IsRootBatch</c>; later movements of the batch copy its expiry dates from that root row.
/// A cancellation mirrors the document's rows with the opposite flow under <c>{RefType}Cancel</c>.</para></summary>
public static class StockPostingHelper
{
    /// <summary>How stock-out batches are picked when the document leaves (part of) the choice to the system.</summary>
    public class BatchAllocationSettings
    {
        /// <summary>
        /// Fifo is the default, and GetBatchAllocationSettingsAsync also falls back to it for an
        /// unknown stored rule.
        /// </summary>
        public BatchAllocationRule BatchAllocationRule { get; set; } = BatchAllocationRule.Fifo;
        public bool SkipExpiredBatches { get; set; }
        /// <summary>
        /// Applies only to the automatic batch picking of Invoice and DeliveryNote movements.
        /// </summary>
        public int MinShelfLifeDaysForSales { get; set; }
        public bool AutoCreateBatchOnStockIn { get; set; }
    }

    /// <summary>Aggregated ledger figures of one stock slice, from which its moving-average value follows.</summary>
    public class CostAggregate
    {
        /// <summary>Value of the stock-in rows that carry a unit cost.</summary>
        public decimal InValue { get; set; }
        /// <summary>Base quantity of the stock-in rows that carry a unit cost.</summary>
        public decimal InCostedQty { get; set; }
        /// <summary>Value of the stock-out rows that carry a unit cost.</summary>
        public decimal OutValue { get; set; }
        /// <summary>Net base quantity (in minus out) of the rows without a unit cost.</summary>
        public decimal UncostedNetQty { get; set; }
        /// <summary>Net base quantity of all rows.</summary>
        public decimal OnHandQty { get; set; }

        /// <summary>Stock value: costed receipts less costed issues; rows without a cost count at the
        /// average cost of the costed receipts. Nothing on hand is worth nothing.</summary>
        public decimal Value => OnHandQty == 0
            ? 0m
            : InValue - OutValue + (InCostedQty > 0 ? UncostedNetQty * InValue / InCostedQty : 0m);
    }

    /// <summary>
    /// Flow is read as the stored int: 1 for in, -1 for out.
    /// </summary>
    private sealed class LedgerRow
    {
        public long Id { get; set; }
        public int ItemId { get; set; }
        public int WarehouseId { get; set; }
        public int UnitId { get; set; }
        public decimal Pack { get; set; }
        public decimal Qty { get; set; }
        public decimal BaseQty { get; set; }
        public int Flow { get; set; }
        public string? BatchNumber { get; set; }
        public string? ManBatchNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? BestBeforeDate { get; set; }
        public DateTime? AlertDate { get; set; }
        public int StockStatus { get; set; }
        public decimal? UnitCost { get; set; }
        public int? RefDtlId { get; set; }
        public bool IsRootBatch { get; set; }
    }

    /// <summary>
    /// OnHand is lowered in memory as one request allocates, so named batches and rule-picked
    /// batches never take the same stock twice.
    /// </summary>
    private sealed class BatchStock
    {
        public string BatchNumber { get; set; } = "";
        public string? ManBatchNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? BestBeforeDate { get; set; }
        public DateTime? AlertDate { get; set; }
        public DateTime FirstDate { get; set; }
        public decimal OnHand { get; set; }
    }

    private const string InsertSql = @"
INSERT INTO `TblStockLedger` (`ItemId`, `WarehouseId`, `UnitId`, `Pack`, `Qty`, `BaseQty`, `Flow`, `BatchNumber`, `ManBatchNumber`,
    `ExpiryDate`, `BestBeforeDate`, `AlertDate`, `IsRootBatch`, `StockStatus`, `UnitCost`, `TranDate`, `RefType`, `RefTrId`, `RefDtlId`)
VALUES (@ItemId, @WarehouseId, @UnitId, @Pack, @Qty, @BaseQty, @Flow, @BatchNumber, @ManBatchNumber,
    @ExpiryDate, @BestBeforeDate, @AlertDate, @IsRootBatch, @StockStatus, @UnitCost, @TranDate, @RefType, @RefTrId, @RefDtlId);";

    /// <summary>True for any of the batch-tracking names an item's tracking method goes by.</summary>
    public static bool IsBatchTracked(InventoryTrackingMethod trackingMethod) =>
        trackingMethod == InventoryTrackingMethod.Batch;

    /// <summary>The tenant's batch allocation preferences.</summary>
    public static async Task<BatchAllocationSettings> GetBatchAllocationSettingsAsync(IDbConnection cn, IDbTransaction transaction)
    {
        // With no preference row the tuple stays default: rule 0, no skipping, no shelf-life
        // minimum, no auto batches.
        var pref = await cn.QuerySingleOrDefaultAsync<(int BatchAllocationRule, bool SkipExpiredBatches, int MinShelfLifeDaysForSales, bool AutoCreateBatchOnStockIn)>(@"
SELECT `BatchAllocationRule`, `SkipExpiredBatches`, `MinShelfLifeDaysForSales`, `AutoCreateBatchOnStockIn`
FROM `TblPreference` WHERE `Id` = 1;", transaction: transaction);
        return new BatchAllocationSettings
        {
            BatchAllocationRule = Enum.IsDefined(typeof(BatchAllocationRule), pref.BatchAllocationRule)
                ? (BatchAllocationRule)pref.BatchAllocationRule : BatchAllocationRule.Fifo,
            SkipExpiredBatches = pref.SkipExpiredBatches,
            MinShelfLifeDaysForSales = pref.MinShelfLifeDaysForSales,
            AutoCreateBatchOnStockIn = pref.AutoCreateBatchOnStockIn
        };
    }

    /// <summary>Refuses the movement when a warehouse does not exist or is no longer active.</summary>
    public static async Task EnsureWarehousesActiveAsync(IDbConnection cn, IDbTransaction transaction, params int[] warehouseIds)
    {
        // Duplicate ids are checked once. An empty list passes.
        var ids = warehouseIds.Distinct().ToList();
        if (ids.Count == 0) return;
        var found = (await cn.QueryAsync<(int Id, string Name, bool IsActive)>(
            "SELECT `Id`, `Name`, `IsActive` FROM `TblWarehouse` WHERE `Id` IN @Ids;", new { Ids = ids }, transaction)).ToList();
        foreach (var id in ids)
        {
            var w = found.FirstOrDefault(f => f.Id == id);
            // A warehouse that is not found comes back as the default tuple, with Id 0.
            if (w.Id == 0)
                throw new InvalidOperationException($"Warehouse #{id} was not found.");
            if (!w.IsActive)
                throw new InvalidOperationException($"Warehouse '{w.Name}' is inactive. Activate it before moving stock in or out of it.");
        }
    }

    /// <summary>
    /// Posts stock movements. A stock-in takes its batches from the request's allocations (a blank batch
    /// number, or a shortfall when <see cref="BatchAllocationSettings.AutoCreateBatchOnStockIn"/> is on,
    /// starts a new batch); a stock-out takes the named batches first and the rest by the allocation
    /// rule. A request with a mirror source repeats that document line's batches at their cost.
    /// Without <paramref name="allowNegativeStock"/> a stock-out may not exceed what is on hand.
    /// </summary>
    public static async Task PostAsync(IDbConnection cn, IDbTransaction transaction, List<StockMovementRequest> requests,
        bool allowNegativeStock, BatchAllocationSettings? settings = null)
    {
        // The closing check runs before any ledger read. Settings load once for the whole posting.
        if (requests == null || requests.Count == 0) return;

        await BooksClosingGuard.EnsureOpenAsync(cn, transaction, requests.Select(r => r.TranDate), "posted");
        await EnsureWarehousesActiveAsync(cn, transaction, requests.Select(r => r.WarehouseId).ToArray());
        settings ??= await GetBatchAllocationSettingsAsync(cn, transaction);

        // One IssueContext per posting, so issues see the layers of stock-ins posted earlier in
        // the same call.
        var ctx = new StockCosting.IssueContext();
        foreach (var request in requests)
        {
            // Each request's rows are inserted before the next request is built, so later on-hand
            // checks in the same call count them.
            var rows = request.Flow == StockFlow.In
                ? await BuildStockInRowsAsync(cn, transaction, request, settings)
                : await BuildStockOutRowsAsync(cn, transaction, request, settings, allowNegativeStock);

            foreach (var row in rows)
                await InsertCostedRowAsync(cn, transaction, ctx, row);
        }
    }

    /// <summary>
    /// Posts ledger rows exactly as given (batch, status and quantities are taken as they are). Rows
    /// without a cost are costed like any other movement: a stock-out at the issue cost, a stock-in at the
    /// slice's average cost.
    /// </summary>
    public static async Task PostExactRowsAsync(IDbConnection cn, IDbTransaction transaction, List<StockLedgerEntry> entries)
    {
        if (entries == null || entries.Count == 0) return;

        await BooksClosingGuard.EnsureOpenAsync(cn, transaction, entries.Select(e => e.TranDate), "posted");

        var ctx = new StockCosting.IssueContext();
        foreach (var entry in entries)
            await InsertCostedRowAsync(cn, transaction, ctx, entry);
    }

    /// <summary>
    /// Inserts one ledger row, costing it first when it has no cost (a stock-out at the issue cost, a stock-in
    /// at the slice's average cost); a stock-in is noted so later issues in the same posting see its layer.
    /// </summary>
    private static async Task InsertCostedRowAsync(IDbConnection cn, IDbTransaction transaction, StockCosting.IssueContext ctx, StockLedgerEntry row)
    {
        // Only a null cost is priced here. A request cost of 0 or less became null in the row
        // builders, so it is priced too.
        if (row.UnitCost == null)
        {
            row.UnitCost = row.Flow == StockFlow.In
                ? await GetAverageUnitCostAsync(cn, transaction, row.ItemId, row.WarehouseId, row.BatchNumber,
                    row.StockStatus, row.TranDate, null, null)
                : await StockCosting.GetIssueUnitCostAsync(cn, transaction, ctx, row.ItemId, row.WarehouseId,
                    row.BatchNumber, row.StockStatus, row.BaseQty, row.TranDate);
        }
        await cn.ExecuteAsync(InsertSql, ToParams(row), transaction);

        if (row.Flow == StockFlow.In)
        {
            // The row is noted after it is inserted, with its final cost, so its layer is
            // available to the issues that follow.
            StockCosting.NoteStockIn(ctx, row.ItemId, row.WarehouseId, row.BatchNumber, row.StockStatus,
                row.BaseQty, row.UnitCost.Value, FifoLayerBook.LayerKey(row.RefType, row.RefTrId, row.RefDtlId));
        }
    }

    /// <summary>
    /// Repeats one document's ledger rows under another reference with the opposite flow, at the same
    /// batches and cost: a cancellation (<c>{RefType}Cancel</c>) undoes the stock of its document, and a
    /// stock transfer's acceptance receives its issued rows into <paramref name="warehouseId"/>.
    /// <paramref name="flow"/> limits the mirror to the source rows of that flow.
    /// </summary>
    public static async Task MirrorRowsAsync(IDbConnection cn, IDbTransaction transaction,
        string sourceRefType, int sourceRefTrId, string mirrorRefType, int mirrorRefTrId, DateTime tranDate,
        bool allowNegativeStock = false, StockFlow? flow = null, int? warehouseId = null)
    {
        // With flow given, only source rows of that flow are mirrored. Rows keep Id order.
        var source = (await cn.QueryAsync<LedgerRow>(@"
SELECT `Id`, `ItemId`, `WarehouseId`, `UnitId`, `Pack`, `Qty`, `BaseQty`, `Flow`, `BatchNumber`, `ManBatchNumber`,
       `ExpiryDate`, `BestBeforeDate`, `AlertDate`, `StockStatus`, `UnitCost`, `RefDtlId`
FROM `TblStockLedger`
WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId AND (@Flow IS NULL OR `Flow` = @Flow)
ORDER BY `Id`;",
            new { RefType = sourceRefType, RefTrId = sourceRefTrId, Flow = (int?)flow }, transaction)).ToList();
        // With nothing to mirror, no closing-date or warehouse check is made.
        if (source.Count == 0) return;

        await BooksClosingGuard.EnsureOpenAsync(cn, transaction, tranDate, "posted");
        if (warehouseId.HasValue)
            await EnsureWarehousesActiveAsync(cn, transaction, warehouseId.Value);

        foreach (var r in source)
        {
            // Mirrored rows never start a batch, and they copy the source cost as it is, including
            // a null one, because they skip InsertCostedRowAsync.
            var mirror = new StockLedgerEntry
            {
                ItemId = r.ItemId,
                WarehouseId = warehouseId ?? r.WarehouseId,
                UnitId = r.UnitId,
                Pack = r.Pack,
                Qty = r.Qty,
                BaseQty = r.BaseQty,
                Flow = r.Flow == 1 ? StockFlow.Out : StockFlow.In,
                BatchNumber = r.BatchNumber,
                ManBatchNumber = r.ManBatchNumber,
                ExpiryDate = r.ExpiryDate,
                BestBeforeDate = r.BestBeforeDate,
                AlertDate = r.AlertDate,
                IsRootBatch = false,
                StockStatus = (StockStatus)r.StockStatus,
                UnitCost = r.UnitCost,
                TranDate = tranDate,
                RefType = mirrorRefType,
                RefTrId = mirrorRefTrId,
                RefDtlId = r.RefDtlId
            };

            // Taking back a receipt needs the stock still to be there.
            if (mirror.Flow == StockFlow.Out && !allowNegativeStock)
            {
                // Checked row by row after the earlier mirror rows were inserted, so several rows
                // of one batch are counted together.
                decimal onHand = await GetOnHandAsync(cn, transaction, mirror.ItemId, mirror.WarehouseId, mirror.BatchNumber, mirror.StockStatus);
                if (onHand < mirror.BaseQty)
                {
                    string name = await ItemNameAsync(cn, transaction, mirror.ItemId);
                    throw new InvalidOperationException(string.IsNullOrEmpty(mirror.BatchNumber)
                        ? $"Insufficient stock for '{name}': {onHand:N2} on hand, {mirror.BaseQty:N2} to be reversed. The stock has already been used."
                        : $"Insufficient stock for '{name}' in batch {mirror.BatchNumber}: {onHand:N2} on hand, {mirror.BaseQty:N2} to be reversed. The batch has already been used.");
                }
            }

            await cn.ExecuteAsync(InsertSql, ToParams(mirror), transaction);
        }
    }

    /// <summary>
    /// Moving-average unit cost (per base unit) of one item's stock slice as of a date, leaving one
    /// document's own rows out. With no valued stock on hand the average of the costed receipts is used,
    /// else the item's own cost.
    /// </summary>
    public static async Task<decimal> GetAverageUnitCostAsync(IDbConnection cn, IDbTransaction transaction,
        int itemId, int warehouseId, string batchNumber, StockStatus stockStatus, DateTime asOf,
        string excludeRefType, int? excludeRefTrId)
    {
        // An empty batch number covers every batch of the slice. AsOf runs to the last tick of the
        // day, so all rows on that date count. A null excludeRefTrId compares against 0.
        var agg = await cn.QuerySingleAsync<CostAggregate>(@"
SELECT COALESCE(SUM(CASE WHEN `Flow` = 1 AND `UnitCost` IS NOT NULL THEN `BaseQty` * `UnitCost` ELSE 0 END), 0) AS InValue,
       COALESCE(SUM(CASE WHEN `Flow` = 1 AND `UnitCost` IS NOT NULL THEN `BaseQty` ELSE 0 END), 0) AS InCostedQty,
       COALESCE(SUM(CASE WHEN `Flow` = -1 AND `UnitCost` IS NOT NULL THEN `BaseQty` * `UnitCost` ELSE 0 END), 0) AS OutValue,
       COALESCE(SUM(CASE WHEN `UnitCost` IS NULL THEN `Flow` * `BaseQty` ELSE 0 END), 0) AS UncostedNetQty,
       COALESCE(SUM(`Flow` * `BaseQty`), 0) AS OnHandQty
FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `StockStatus` = @StockStatus
  AND (@BatchNumber IS NULL OR `BatchNumber` = @BatchNumber)
  AND `TranDate` <= @AsOf
  AND NOT (@ExcludeRefType IS NOT NULL AND `RefType` = @ExcludeRefType AND `RefTrId` = @ExcludeRefTrId);",
            new
            {
                ItemId = itemId, WarehouseId = warehouseId, StockStatus = (int)stockStatus,
                BatchNumber = string.IsNullOrEmpty(batchNumber) ? null : batchNumber,
                AsOf = asOf.Date.AddDays(1).AddTicks(-1),
                ExcludeRefType = excludeRefType, ExcludeRefTrId = excludeRefTrId ?? 0
            }, transaction);
        return await AverageOrFallbackAsync(cn, transaction, itemId, agg);
    }

    /// <summary>Moving-average unit cost (per base unit) of an item over all its regular stock, today.</summary>
    public static async Task<decimal> GetAverageUnitCostAsync(IDbConnection cn, IDbTransaction transaction, int itemId)
    {
        // No date or warehouse filter: every status-1 row of the item counts.
        var agg = await cn.QuerySingleAsync<CostAggregate>(@"
SELECT COALESCE(SUM(CASE WHEN `Flow` = 1 AND `UnitCost` IS NOT NULL THEN `BaseQty` * `UnitCost` ELSE 0 END), 0) AS InValue,
       COALESCE(SUM(CASE WHEN `Flow` = 1 AND `UnitCost` IS NOT NULL THEN `BaseQty` ELSE 0 END), 0) AS InCostedQty,
       COALESCE(SUM(CASE WHEN `Flow` = -1 AND `UnitCost` IS NOT NULL THEN `BaseQty` * `UnitCost` ELSE 0 END), 0) AS OutValue,
       COALESCE(SUM(CASE WHEN `UnitCost` IS NULL THEN `Flow` * `BaseQty` ELSE 0 END), 0) AS UncostedNetQty,
       COALESCE(SUM(`Flow` * `BaseQty`), 0) AS OnHandQty
FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `StockStatus` = 1;", new { ItemId = itemId }, transaction);
        return await AverageOrFallbackAsync(cn, transaction, itemId, agg);
    }

    private static async Task<decimal> AverageOrFallbackAsync(IDbConnection cn, IDbTransaction transaction, int itemId, CostAggregate agg)
    {
        // Worked example: in 10 at 5 (InValue 50), out 4 at 5 (OutValue 20), and +2 uncosted rows
        // valued at the 5.00 receipt average give 40. With 8 on hand, the result is 5.000000.
        if (agg.OnHandQty > 0 && agg.Value > 0)
            return Math.Round(agg.Value / agg.OnHandQty, 6);
        // When stock is gone or valued at 0 or less, the average of the costed receipts is used
        // instead.
        if (agg.InCostedQty > 0 && agg.InValue > 0)
            return Math.Round(agg.InValue / agg.InCostedQty, 6);
        // A missing item or a null ItemCost gives 0.
        decimal? itemCost = await cn.ExecuteScalarAsync<decimal?>(
            "SELECT `ItemCost` FROM `TblItem` WHERE `ItemId` = @ItemId;", new { ItemId = itemId }, transaction);
        return Math.Round(itemCost ?? 0m, 6);
    }

    /// <summary>
    /// Value posted per document line (<c>RefDtlId</c>, 0 for rows without one) for the rows of one
    /// flow: base quantity times unit cost.
    /// </summary>
    public static async Task<Dictionary<int, decimal>> GetPostedValueByDetailAsync(IDbConnection cn, IDbTransaction? transaction,
        string refType, int refTrId, StockFlow flow = StockFlow.Out)
    {
        var rows = await cn.QueryAsync<(int RefDtlId, decimal Value)>(@"
SELECT COALESCE(`RefDtlId`, 0) AS RefDtlId, SUM(`BaseQty` * COALESCE(`UnitCost`, 0)) AS Value
FROM `TblStockLedger`
WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId AND `Flow` = @Flow
GROUP BY COALESCE(`RefDtlId`, 0);",
            new { RefType = refType, RefTrId = refTrId, Flow = (int)flow }, transaction);
        // Rows without a RefDtlId are grouped under key 0. Values are rounded to 4 places.
        return rows.ToDictionary(r => r.RefDtlId, r => Math.Round(r.Value, 4));
    }

    /// <summary>
    /// Unit cost (per base unit) a document line issued its stock at — optionally for one batch — so a
    /// return can bring the goods back at the same cost. 0 when the line issued nothing.
    /// </summary>
    public static async Task<decimal> GetLineOutUnitCostAsync(IDbConnection cn, IDbTransaction transaction,
        string refType, int? refDtlId, string? batchNumber = null)
    {
        // The match is by ref type and line id, across any RefTrId.
        if (refDtlId == null) return 0m;
        var (qty, value) = await cn.QuerySingleAsync<(decimal Qty, decimal Value)>(@"
SELECT COALESCE(SUM(`BaseQty`), 0), COALESCE(SUM(`BaseQty` * COALESCE(`UnitCost`, 0)), 0)
FROM `TblStockLedger`
WHERE `RefType` = @RefType AND `RefDtlId` = @RefDtlId AND `Flow` = -1
  AND (@BatchNumber IS NULL OR `BatchNumber` = @BatchNumber);",
            new { RefType = refType, RefDtlId = refDtlId, BatchNumber = string.IsNullOrEmpty(batchNumber) ? null : batchNumber }, transaction);
        // For example, 3 at 10 plus 1 at 14 give 44 / 4 = 11.000000. A line that issued nothing
        // gives 0.
        return qty > 0 ? Math.Round(value / qty, 6) : 0m;
    }

    // ------------------------------------------------------------------ rows of one request

    private static async Task<List<StockLedgerEntry>> BuildStockInRowsAsync(IDbConnection cn, IDbTransaction transaction,
        StockMovementRequest request, BatchAllocationSettings settings)
    {
        // A pack of 0 or less counts as 1. Two boxes with a pack of 12 give a baseQty of 24. A
        // cost of 0 or less becomes null and is priced at insert.
        decimal pack = request.Pack > 0 ? request.Pack : 1m;
        decimal baseQty = request.Qty * pack;
        decimal? unitCost = request.UnitCost > 0 ? request.UnitCost : null;
        var rows = new List<StockLedgerEntry>();
        // A zero or negative quantity posts nothing.
        if (baseQty <= 0) return rows;

        // The mirror source is used only for batch-tracked items; other items post one plain row.
        if (!string.IsNullOrEmpty(request.MirrorSourceRefType) && IsBatchTracked(request.TrackingMethod))
            return await BuildMirroredRowsAsync(cn, transaction, request, pack, baseQty, unitCost);

        if (!IsBatchTracked(request.TrackingMethod))
        {
            rows.Add(NewRow(request, pack, baseQty, StockStatus.Available, unitCost));
            return rows;
        }

        // Allocation quantities are in base units. Any shortfall is filled by one auto-numbered
        // batch only when AutoCreateBatchOnStockIn is on.
        var allocations = (request.ManualAllocations ?? new List<BatchAllocation>()).Where(a => a.Qty > 0).ToList();
        decimal allocated = allocations.Sum(a => a.Qty);
        if (allocated > baseQty)
            throw new InvalidOperationException($"The batch quantities ({allocated:N2}) exceed the quantity received ({baseQty:N2}).");
        if (allocated < baseQty)
        {
            if (!settings.AutoCreateBatchOnStockIn)
                throw new InvalidOperationException(
                    $"Batch details are required for '{await ItemNameAsync(cn, transaction, request.ItemId)}': {baseQty - allocated:N2} received without a batch.");
            allocations.Add(new BatchAllocation { BatchNumber = "", Qty = baseQty - allocated });
        }

        var dateConfig = await BatchDateRules.GetItemConfigAsync(cn, transaction, request.ItemId);

        int autoIndex = 0;
        foreach (var a in allocations)
        {
            // Names are trimmed. Each blank name gets its own generated number, and autoIndex
            // keeps their suffixes apart.
            string batchNumber = a.BatchNumber?.Trim() ?? "";
            if (batchNumber.Length == 0)
                batchNumber = await NewBatchNumberAsync(cn, transaction, request, ++autoIndex);

            // A batch already in the ledger keeps the dates of its root row; a batch whose root receipt
            // is gone (a receipt being re-posted) is started again by this row.
            var root = await cn.QueryFirstOrDefaultAsync<LedgerRow>(@"
SELECT `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`, `IsRootBatch`
FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `BatchNumber` = @BatchNumber
ORDER BY `IsRootBatch` DESC, `Id` ASC LIMIT 1;", new { request.ItemId, BatchNumber = batchNumber }, transaction);

            // An undefined stock status falls back to Available.
            var status = Enum.IsDefined(typeof(StockStatus), a.StockStatus) ? a.StockStatus : StockStatus.Available;
            var row = NewRow(request, pack, a.Qty, status, unitCost);
            row.BatchNumber = batchNumber;
            // This row becomes the root when the batch has no ledger rows or none of them is
            // marked root.
            row.IsRootBatch = root == null || !root.IsRootBatch;
            row.ManBatchNumber = a.ManBatchNumber ?? root?.ManBatchNumber;
            // Expiry comes from the allocation, else the root row, and is then resolved with the
            // transaction date and the item's rules. Best-before and alert dates prefer the
            // allocation, then the root, then the resolved values.
            var (expiry, bestBefore, alert) = BatchDateRules.Resolve(a.ExpiryDate ?? root?.ExpiryDate, request.TranDate, dateConfig);
            row.ExpiryDate = expiry;
            row.BestBeforeDate = a.BestBeforeDate ?? root?.BestBeforeDate ?? bestBefore;
            row.AlertDate = a.AlertDate ?? root?.AlertDate ?? alert;
            rows.Add(row);
        }
        return rows;
    }

    private static async Task<List<StockLedgerEntry>> BuildStockOutRowsAsync(IDbConnection cn, IDbTransaction transaction,
        StockMovementRequest request, BatchAllocationSettings settings, bool allowNegativeStock)
    {
        decimal pack = request.Pack > 0 ? request.Pack : 1m;
        decimal baseQty = request.Qty * pack;
        decimal? unitCost = request.UnitCost > 0 ? request.UnitCost : null;
        var rows = new List<StockLedgerEntry>();
        if (baseQty <= 0) return rows;

        if (!string.IsNullOrEmpty(request.MirrorSourceRefType) && IsBatchTracked(request.TrackingMethod))
        {
            var mirrored = await BuildMirroredRowsAsync(cn, transaction, request, pack, baseQty, unitCost);
            if (!allowNegativeStock)
            {
                // Mirrored rows are checked per batch and status against the summed need, not row
                // by row.
                foreach (var g in mirrored.GroupBy(m => (Batch: m.BatchNumber ?? "", Status: m.StockStatus)))
                {
                    decimal onHand = await GetOnHandAsync(cn, transaction, request.ItemId, request.WarehouseId, g.Key.Batch, g.Key.Status);
                    decimal need = g.Sum(m => m.BaseQty);
                    if (onHand < need)
                        throw new InvalidOperationException(
                            $"Insufficient stock in batch {g.Key.Batch} of '{await ItemNameAsync(cn, transaction, request.ItemId)}': {onHand:N2} on hand, {need:N2} required.");
                }
            }
            return mirrored;
        }

        if (!IsBatchTracked(request.TrackingMethod))
        {
            if (!allowNegativeStock)
            {
                // A null batch filter sums every batch of Available stock. The message divides by
                // pack to show the document's unit.
                decimal onHand = await GetOnHandAsync(cn, transaction, request.ItemId, request.WarehouseId, null, StockStatus.Available);
                if (onHand < baseQty)
                    throw new InvalidOperationException(
                        $"Insufficient stock for '{await ItemNameAsync(cn, transaction, request.ItemId)}' in the selected warehouse. On hand: {onHand / pack:N2}, required: {request.Qty:N2}.");
            }
            rows.Add(NewRow(request, pack, baseQty, StockStatus.Available, unitCost));
            return rows;
        }

        // Loaded once per request, then reduced in memory as stock is taken.
        var batches = await GetBatchStockAsync(cn, transaction, request.ItemId, request.WarehouseId);
        decimal remaining = baseQty;

        // Batches the document named.
        foreach (var a in (request.ManualAllocations ?? new List<BatchAllocation>()).Where(a => a.Qty > 0))
        {
            var status = Enum.IsDefined(typeof(StockStatus), a.StockStatus) ? a.StockStatus : StockStatus.Available;
            // The search runs over a list of tuples, so a miss yields the default tuple and a null
            // Stock. A blank name matches the group of rows without a batch.
            var batch = batches.FirstOrDefault(b => b.Status == status && b.Stock.BatchNumber == (a.BatchNumber ?? "")).Stock;
            // Named quantities are capped at what is still needed. Once nothing remains, the rest
            // of the named batches are ignored.
            decimal take = Math.Min(a.Qty, remaining);
            if (take <= 0) break;
            // With negative stock allowed, a missing batch still posts a row, with no dates.
            if (!allowNegativeStock && (batch == null || batch.OnHand < take))
                throw new InvalidOperationException(
                    $"Insufficient stock in batch {a.BatchNumber} of '{await ItemNameAsync(cn, transaction, request.ItemId)}': {(batch?.OnHand ?? 0m):N2} on hand, {take:N2} required.");
            rows.Add(BatchRow(request, pack, take, status, unitCost, batch, a.BatchNumber ?? ""));
            if (batch != null) batch.OnHand -= take;
            remaining -= take;
        }

        // The rest by the allocation rule, from regular stock.
        if (remaining > 0)
        {
            var today = request.TranDate.Date;
            // The shelf-life minimum applies only to Invoice and DeliveryNote.
            int minShelfDays = request.RefType == "Invoice" || request.RefType == "DeliveryNote" ? settings.MinShelfLifeDaysForSales : 0;
            // Only Available stock with a positive balance and a named batch is picked
            // automatically.
            var candidates = batches
                .Where(b => b.Status == StockStatus.Available && b.Stock.OnHand > 0 && b.Stock.BatchNumber.Length > 0)
                .Select(b => b.Stock)
                .Where(b => !settings.SkipExpiredBatches || b.ExpiryDate == null || b.ExpiryDate.Value.Date >= today)
                .Where(b => minShelfDays <= 0 || b.ExpiryDate == null || b.ExpiryDate.Value.Date >= today.AddDays(minShelfDays));
            // FEFO puts dated batches before undated ones (false sorts first), then earliest
            // expiry, then oldest. FIFO goes by oldest first date, then batch number.
            candidates = settings.BatchAllocationRule == BatchAllocationRule.Fefo
                ? candidates.OrderBy(b => b.ExpiryDate == null).ThenBy(b => b.ExpiryDate).ThenBy(b => b.FirstDate)
                : candidates.OrderBy(b => b.FirstDate).ThenBy(b => b.BatchNumber);
            foreach (var batch in candidates.ToList())
            {
                if (remaining <= 0) break;
                decimal take = Math.Min(batch.OnHand, remaining);
                rows.Add(BatchRow(request, pack, take, StockStatus.Available, unitCost, batch, batch.BatchNumber));
                batch.OnHand -= take;
                remaining -= take;
            }
        }

        // This shortfall throws even when negative stock is allowed; only named batches may be
        // overdrawn.
        if (remaining > 0)
            throw new InvalidOperationException(
                $"Insufficient batch stock for '{await ItemNameAsync(cn, transaction, request.ItemId)}' in the selected warehouse: {remaining / pack:N2} more required than the batches hold.");
        return rows;
    }

    /// <summary>Rows that repeat the batches (and, without a cost of its own, the cost) of a source document line.</summary>
    private static async Task<List<StockLedgerEntry>> BuildMirroredRowsAsync(IDbConnection cn, IDbTransaction transaction,
        StockMovementRequest request, decimal pack, decimal baseQty, decimal? unitCost)
    {
        // The opposite flow is matched, so a stock-in repeats the source line's stock-out rows. A
        // null source RefTrId becomes 0.
        var source = (await cn.QueryAsync<LedgerRow>(@"
SELECT `Id`, `BaseQty`, `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`, `StockStatus`, `UnitCost`
FROM `TblStockLedger`
WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId AND `RefDtlId` = @RefDtlId AND `ItemId` = @ItemId AND `Flow` = @Flow
ORDER BY `Id`;",
            new
            {
                RefType = request.MirrorSourceRefType, RefTrId = (int)(request.MirrorSourceRefTrId ?? 0),
                RefDtlId = request.MirrorSourceRefDtlId, request.ItemId, Flow = -(int)request.Flow
            }, transaction)).ToList();
        // Compared against everything the source line moved, not against what earlier mirrors have
        // already repeated.
        if (source.Sum(s => s.BaseQty) < baseQty)
            throw new InvalidOperationException(
                $"'{await ItemNameAsync(cn, transaction, request.ItemId)}': {baseQty / pack:N2} is more than the source document line moved.");

        var rows = new List<StockLedgerEntry>();
        decimal remaining = baseQty;
        foreach (var s in source)
        {
            if (remaining <= 0) break;
            decimal take = Math.Min(s.BaseQty, remaining);
            // The request's own cost wins; otherwise the source row's cost is carried over.
            var row = NewRow(request, pack, take, (StockStatus)s.StockStatus, unitCost ?? s.UnitCost);
            row.BatchNumber = s.BatchNumber;
            row.ManBatchNumber = s.ManBatchNumber;
            row.ExpiryDate = s.ExpiryDate;
            row.BestBeforeDate = s.BestBeforeDate;
            row.AlertDate = s.AlertDate;
            rows.Add(row);
            remaining -= take;
        }
        return rows;
    }

    /// <summary>
    /// Qty goes back to the document's unit at 4 places: 25 base units with a pack of 12 give
    /// 2.0833. Any flow other than In posts as Out.
    /// </summary>
    private static StockLedgerEntry NewRow(StockMovementRequest request, decimal pack, decimal baseQty, StockStatus status, decimal? unitCost) => new()
    {
        ItemId = request.ItemId,
        WarehouseId = request.WarehouseId,
        UnitId = request.UnitId,
        Pack = pack,
        Qty = Math.Round(baseQty / pack, 4),
        BaseQty = baseQty,
        Flow = request.Flow == StockFlow.In ? StockFlow.In : StockFlow.Out,
        StockStatus = status,
        UnitCost = unitCost,
        TranDate = request.TranDate,
        RefType = request.RefType,
        RefTrId = (int)(request.RefTrId ?? 0),
        RefDtlId = request.RefDtlId
    };

    private static StockLedgerEntry BatchRow(StockMovementRequest request, decimal pack, decimal baseQty, StockStatus status,
        decimal? unitCost, BatchStock? batch, string batchNumber)
    {
        var row = NewRow(request, pack, baseQty, status, unitCost);
        row.BatchNumber = batchNumber;
        row.ManBatchNumber = batch?.ManBatchNumber;
        row.ExpiryDate = batch?.ExpiryDate;
        row.BestBeforeDate = batch?.BestBeforeDate;
        row.AlertDate = batch?.AlertDate;
        return row;
    }

    /// <summary>Each batch of an item in a warehouse with its on-hand base quantity, per stock status.</summary>
    private static async Task<List<(StockStatus Status, BatchStock Stock)>> GetBatchStockAsync(IDbConnection cn, IDbTransaction transaction,
        int itemId, int warehouseId)
    {
        // Rows without a batch are grouped under ''. The dates are the minimum over the batch's
        // rows, and FirstDate is its earliest transaction.
        var rows = await cn.QueryAsync<(int StockStatus, string BatchNumber, string? ManBatchNumber, DateTime? ExpiryDate,
            DateTime? BestBeforeDate, DateTime? AlertDate, DateTime FirstDate, decimal OnHand)>(@"
SELECT `StockStatus`, COALESCE(`BatchNumber`, '') AS BatchNumber, MAX(`ManBatchNumber`) AS ManBatchNumber, MIN(`ExpiryDate`) AS ExpiryDate,
       MIN(`BestBeforeDate`) AS BestBeforeDate, MIN(`AlertDate`) AS AlertDate, MIN(`TranDate`) AS FirstDate,
       SUM(`Flow` * `BaseQty`) AS OnHand
FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId
GROUP BY `StockStatus`, COALESCE(`BatchNumber`, '');", new { ItemId = itemId, WarehouseId = warehouseId }, transaction);
        return rows.Select(r => ((StockStatus)r.StockStatus, new BatchStock
        {
            BatchNumber = r.BatchNumber,
            ManBatchNumber = r.ManBatchNumber,
            ExpiryDate = r.ExpiryDate,
            BestBeforeDate = r.BestBeforeDate,
            AlertDate = r.AlertDate,
            FirstDate = r.FirstDate,
            OnHand = r.OnHand
        })).ToList();
    }

    /// <summary>
    /// A null or empty batch sums every batch of that status.
    /// </summary>
    private static async Task<decimal> GetOnHandAsync(IDbConnection cn, IDbTransaction transaction, int itemId, int warehouseId,
        string? batchNumber, StockStatus status) =>
        await cn.ExecuteScalarAsync<decimal>(@"
SELECT COALESCE(SUM(`Flow` * `BaseQty`), 0) FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `StockStatus` = @StockStatus
  AND (@BatchNumber IS NULL OR `BatchNumber` = @BatchNumber);",
            new { ItemId = itemId, WarehouseId = warehouseId, StockStatus = (int)status, BatchNumber = string.IsNullOrEmpty(batchNumber) ? null : batchNumber },
            transaction);

    /// <summary>A new batch number from the document date, reference and line, unique for the item.</summary>
    private static async Task<string> NewBatchNumberAsync(IDbConnection cn, IDbTransaction transaction, StockMovementRequest request, int index)
    {
        // The stem is yyMMdd-RefTrId-RefDtlId, for example "…-17-4". A null RefDtlId leaves a
        // trailing hyphen.
        string stem = $"{request.TranDate:yyMMdd}-{request.RefTrId ?? 0}-{request.RefDtlId}";
        string candidate = index > 1 ? $"{stem}-{index}" : stem;
        // Uniqueness is checked for the item across all warehouses. Each clash moves to the next
        // suffix.
        while (await cn.ExecuteScalarAsync<int>(
                   "SELECT COUNT(*) FROM `TblStockLedger` WHERE `ItemId` = @ItemId AND `BatchNumber` = @BatchNumber;",
                   new { request.ItemId, BatchNumber = candidate }, transaction) > 0)
        {
            candidate = $"{stem}-{++index}";
        }
        return candidate;
    }

    /// <summary>
    /// A missing or null name reads as "Item #id".
    /// </summary>
    private static async Task<string> ItemNameAsync(IDbConnection cn, IDbTransaction transaction, int itemId) =>
        await cn.ExecuteScalarAsync<string?>("SELECT `ItemName` FROM `TblItem` WHERE `ItemId` = @ItemId;", new { ItemId = itemId }, transaction)
        ?? $"Item #{itemId}";

    /// <summary>
    /// An empty batch number is stored as NULL. UnitCost is rounded to 6 places.
    /// </summary>
    private static object ToParams(StockLedgerEntry e) => new
    {
        e.ItemId,
        e.WarehouseId,
        e.UnitId,
        e.Pack,
        e.Qty,
        e.BaseQty,
        Flow = (int)e.Flow,
        BatchNumber = string.IsNullOrEmpty(e.BatchNumber) ? null : e.BatchNumber,
        e.ManBatchNumber,
        e.ExpiryDate,
        e.BestBeforeDate,
        e.AlertDate,
        e.IsRootBatch,
        StockStatus = (int)e.StockStatus,
        UnitCost = e.UnitCost.HasValue ? Math.Round(e.UnitCost.Value, 6) : (decimal?)null,
        e.TranDate,
        e.RefType,
        e.RefTrId,
        e.RefDtlId
    };
}
