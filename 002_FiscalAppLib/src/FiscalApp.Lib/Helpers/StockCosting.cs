using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Models;

namespace FiscalApp.Lib.Helpers;

/// <summary>Item costing for stock issues — the issue unit cost per base unit. Two mechanisms:
///
/// <para><b>Moving weighted average</b> (default): the issue rate comes from
/// <c>StockPostingHelper.GetAverageUnitCostAsync</c>.</para>
///
/// <para><b>FIFO</b> (per item or company method, gated by its start date): layered stock value —
/// a base layer (opening balance) followed by receipt layers; each FIFO issue consumes the OLDEST
/// layers first, so different sales of the same item legitimately carry different unit costs. A
/// cancellation or vendor credit closes against its source layer first and falls back to plain
/// FIFO consumption if that layer is exhausted.</para>
///
/// <para>Layers are rebuilt by replaying the ledger per item+warehouse+batch+status slice —
/// no stored layer state to reconcile. <see cref="IssueContext"/> caches the layer books for one
/// document.</para></summary>
public static class StockCosting
{
    /// <summary>Per-document memo of rebuilt layer books (one per item+warehouse+batch+status+asOf+exclude).</summary>
    public sealed class IssueContext
    {
        internal CostingMethodSettings Settings { get; } = new CostingMethodSettings();
        internal Dictionary<(int ItemId, int WarehouseId, string Batch, int Status, DateTime AsOf,
            string ExcludeRefType, int? ExcludeRefTrId), FifoLayerBook> Books { get; }
            = new Dictionary<(int, int, string, int, DateTime, string, int?), FifoLayerBook>();
    }

    /// <summary>Issue unit cost per BASE unit.</summary>
    public static async Task<decimal> GetIssueUnitCostAsync(
        IDbConnection cn, IDbTransaction transaction, IssueContext ctx,
        int itemId, int warehouseId, string batchNumber, StockStatus stockStatus,
        decimal baseQty, DateTime asOf, string excludeRefType = null, int? excludeRefTrId = null)
    {
        // Resolve the item's own method (+ its switch gate) before deciding FIFO vs average.
        await ctx.Settings.EnsureItemAsync(cn, transaction, itemId);

        if (baseQty <= 0 || !ctx.Settings.IsFifo(itemId, asOf))
            return await StockPostingHelper.GetAverageUnitCostAsync(cn, transaction, itemId, warehouseId,
                batchNumber, stockStatus, asOf, excludeRefType, excludeRefTrId);

        var key = (itemId, warehouseId, batchNumber ?? "", (int)stockStatus, asOf.Date,
            excludeRefType, excludeRefTrId);
        if (!ctx.Books.TryGetValue(key, out var book))
        {
            book = ctx.Books[key] = await BuildBookAsync(cn, transaction, itemId, warehouseId,
                batchNumber, stockStatus, asOf, ctx.Settings.For(itemId).From, excludeRefType, excludeRefTrId);
        }
        // An issue beyond the layers draws the shortfall at the moving-average basis.
        var shortfall = book.LayerQty < baseQty
            ? await StockPostingHelper.GetAverageUnitCostAsync(cn, transaction, itemId, warehouseId,
                batchNumber, stockStatus, asOf, excludeRefType, excludeRefTrId)
            : 0m;
        var value = book.Issue(baseQty, shortfall);
        return Math.Round(value / baseQty, 6);
    }

    /// <summary>Notes a stock-in movement in every cached book of the same slice, so later
    /// issues in the document see it.</summary>
    public static void NoteStockIn(IssueContext ctx, int itemId, int warehouseId,
        string batchNumber, StockStatus stockStatus, decimal baseQty, decimal unitCost, string key)
    {
        foreach (var kv in ctx.Books)
            if (kv.Key.ItemId == itemId && kv.Key.WarehouseId == warehouseId
                && kv.Key.Batch == (batchNumber ?? "") && kv.Key.Status == (int)stockStatus)
                kv.Value.Add(baseQty, unitCost, key);
    }

    private static async Task<FifoLayerBook> BuildBookAsync(
        IDbConnection cn, IDbTransaction transaction, int itemId, int warehouseId,
        string batchNumber, StockStatus stockStatus, DateTime asOf, DateTime? from,
        string excludeRefType, int? excludeRefTrId)
    {
        var rows = (await cn.QueryAsync<CostLedgerRow>(@"
SELECT `Flow`, `BaseQty`, `UnitCost`, `TranDate`, `RefType`, `RefTrId`, `RefDtlId`
FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `StockStatus` = @StockStatus
  AND (@BatchNumber IS NULL OR `BatchNumber` = @BatchNumber)
  AND `TranDate` <= @AsOf
  AND NOT (@ExcludeRefType IS NOT NULL AND `RefType` = @ExcludeRefType AND `RefTrId` = @ExcludeRefTrId)
ORDER BY `TranDate`, `Id`;",
            new { ItemId = itemId, WarehouseId = warehouseId, StockStatus = (int)stockStatus,
                BatchNumber = string.IsNullOrEmpty(batchNumber) ? (string)null : batchNumber,
                AsOf = asOf.Date.AddDays(1).AddTicks(-1),
                ExcludeRefType = excludeRefType, ExcludeRefTrId = excludeRefTrId ?? 0 },
            transaction: transaction)).ToList();
        var vcSources = await GetVendorCreditSourceKeysAsync(cn, transaction,
            rows.Where(r => r.Flow == -1 && r.RefType == "VendorCredit" && r.RefDtlId != null)
                .Select(r => r.RefDtlId.Value));
        return ReplayLayers(rows, from, vcSources);
    }

    /// <summary>Layer book from a slice's full ledger history: rows before the window allocate only
    /// an opening balance (moving-average value); rows in the window apply oldest-first with layer
    /// identity. An issue without a stored UnitCost has zero shortfall cost.</summary>
    public static FifoLayerBook ReplayLayers(IReadOnlyList<CostLedgerRow> rows, DateTime? from,
        IReadOnlyDictionary<int, string> vendorCreditSources)
    {
        var fromDate = from?.Date;
        var prefix = rows.Where(r => fromDate.HasValue && r.TranDate < fromDate.Value).ToList();
        var book = FifoLayerBook.Opening(prefix.Sum(r => (decimal)r.Flow * r.BaseQty), MovingAverageValue(prefix));
        decimal avgVal = 0, avgQty = 0;
        foreach (var r in rows.Skip(prefix.Count))
        {
            if (r.Flow == 1)
            {
                // No stored UnitCost ⇒ value at the running average of the costed entries so far.
                var c = r.UnitCost ?? (avgQty > 0 ? avgVal / avgQty : 0m);
                book.Add(r.BaseQty, c, FifoLayerBook.LayerKey(r.RefType, r.RefTrId, r.RefDtlId), r);
                if (r.UnitCost != null) { avgVal += r.BaseQty * r.UnitCost.Value; avgQty += r.BaseQty; }
            }
            else
            {
                var sourceKey = SourceLayerKey(r.RefType, r.RefTrId, r.RefDtlId, vendorCreditSources);
                book.Issue(r.BaseQty, r.UnitCost ?? 0m, sourceKey);
            }
        }
        return book;
    }

    /// <summary>Moving-average value of a set of ledger rows, aggregated from costed entries,
    /// costed issues, un-costed net quantity and on-hand quantity.</summary>
    public static decimal MovingAverageValue(IReadOnlyCollection<CostLedgerRow> rows)
        => new StockPostingHelper.CostAggregate
        {
            InValue = rows.Where(r => r.Flow == 1 && r.UnitCost != null).Sum(r => r.BaseQty * r.UnitCost.Value),
            InCostedQty = rows.Where(r => r.Flow == 1 && r.UnitCost != null).Sum(r => r.BaseQty),
            OutValue = rows.Where(r => r.Flow == -1 && r.UnitCost != null).Sum(r => r.BaseQty * r.UnitCost.Value),
            UncostedNetQty = rows.Where(r => r.UnitCost == null).Sum(r => (decimal)r.Flow * r.BaseQty),
            OnHandQty = rows.Sum(r => (decimal)r.Flow * r.BaseQty)
        }.Value;

    /// <summary>Layer a stock-out closes against first: a <c>…Cancel</c> row reverses its
    /// original's layer; a vendor credit row reverses the layer mapped in
    /// <paramref name="vendorCreditSources"/>. Anything else has none (plain FIFO).</summary>
    public static string SourceLayerKey(string refType, int refTrId, int? refDtlId,
        IReadOnlyDictionary<int, string> vendorCreditSources)
    {
        if (refType.EndsWith("Cancel", StringComparison.Ordinal))
            return FifoLayerBook.LayerKey(refType.Substring(0, refType.Length - "Cancel".Length), refTrId, refDtlId);
        if (refType == "VendorCredit" && refDtlId != null && vendorCreditSources != null
            && vendorCreditSources.TryGetValue(refDtlId.Value, out var key))
            return key;
        return null;
    }

    /// <summary>Vendor credit detail row id → the layer its return leg reverses:
    /// TblVendorCreditDetail.SourceBillDetailId → TblBillDetail.SourceGoodsReceiptDetailId,
    /// else the bill detail itself.
    /// <paramref name="idsOrAll"/> = null reads every linked row.</summary>
    public static async Task<Dictionary<int, string>> GetVendorCreditSourceKeysAsync(
        IDbConnection cn, IDbTransaction transaction, IEnumerable<int> idsOrAll)
    {
        var ids = idsOrAll?.Distinct().ToList();
        if (ids != null && ids.Count == 0) return new Dictionary<int, string>();
        var rows = await cn.QueryAsync<(int Id, int? SourceBillDetailId, int? SourceGoodsReceiptDetailId)>(@"
SELECT vcd.`Id`, vcd.`SourceBillDetailId`, bd.`SourceGoodsReceiptDetailId`
FROM `TblVendorCreditDetail` vcd
LEFT JOIN `TblBillDetail` bd ON bd.`Id` = vcd.`SourceBillDetailId`
WHERE vcd.`SourceBillDetailId` IS NOT NULL" + (ids != null ? " AND vcd.`Id` IN @Ids;" : ";"),
            new { Ids = ids }, transaction: transaction);
        return rows.ToDictionary(r => r.Id, r => r.SourceGoodsReceiptDetailId != null
            ? FifoLayerBook.LayerKey("GoodsReceipt", 0, r.SourceGoodsReceiptDetailId)
            : FifoLayerBook.LayerKey("Bill", 0, r.SourceBillDetailId));
    }
}
