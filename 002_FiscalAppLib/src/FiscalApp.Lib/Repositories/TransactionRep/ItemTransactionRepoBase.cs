using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Models.TransModels.SalesModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Base repository for every item-based transaction (sales, purchases, inventory movements).
    /// Adds to <see cref="TransactionRepoBase"/> the shared line validation and totals, stock
    /// ledger posting and costing, batch allocation reads, and the converted-quantity/status sync
    /// of the documents a line was taken from (Sales Order, Purchase Order, Delivery Note, Goods Receipt).
    /// </summary>
    public abstract class ItemTransactionRepoBase(ITenantContext tenantContext, IMasterRepository<Item> itemRepo, IMasterRepository<Unit> unitRepo) : TransactionRepoBase(tenantContext)
    {
        protected readonly IMasterRepository<Item> _itemRepo = itemRepo;
        protected readonly IMasterRepository<Unit> _unitRepo = unitRepo;

        #region Validation and totals

        /// <summary>
        /// Shared line validation of an item document: every line must name an existing, active item and
        /// one of that item's units; the item, unit and tax template are re-read from the database onto
        /// the line (SelectedItem/SelectedUnit/SelectedTax, ItemName) so totals and posting never trust
        /// what the client sent. On an edit, a line id that does not belong to <paramref name="existing"/>
        /// is treated as a new line.
        /// </summary>
        protected async Task ValidateAndOptimizeItemBasedTransactionAsync<TMaster, TDetail>(TMaster model, TMaster? existing)
            where TMaster : class, ITransactionMaster<TDetail>
            where TDetail : class, IItemDetailLine
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            model.Details ??= new List<TDetail>();

            var existingIds = existing?.Details?.OfType<IStockPostingLine>().Select(d => d.Id).ToHashSet();
            var taxCache = new Dictionary<int, TaxTemplate?>();

            foreach (var line in model.Details)
            {
                if (line.ItemId <= 0)
                    throw new InvalidOperationException("Each line must have an item selected.");

                var item = await _itemRepo.GetByIdAsync(line.ItemId)
                    ?? throw new InvalidOperationException($"Item #{line.ItemId} was not found.");
                if (item.IsActive == 0)
                    throw new InvalidOperationException($"Item '{item.ItemName}' is inactive.");

                var unit = item.Units?.FirstOrDefault(u => u.UnitId == line.UnitId)
                    ?? throw new InvalidOperationException($"The selected unit is not defined for item '{item.ItemName}'.");

                line.SelectedItem = item;
                line.SelectedUnit = unit;
                line.ItemName = item.ItemName;

                if (line.TaxId > 0)
                {
                    if (!taxCache.TryGetValue(line.TaxId, out var tax))
                        taxCache[line.TaxId] = tax = await GetTransactionItemTaxTemplateAsync(line.TaxId);
                    line.SelectedTax = tax ?? throw new InvalidOperationException($"The tax on line for '{item.ItemName}' no longer exists.");
                }
                else
                {
                    line.SelectedTax = null;
                }

                if (existingIds != null && line is IStockPostingLine stockLine && stockLine.Id > 0 && !existingIds.Contains(stockLine.Id))
                    stockLine.Id = 0;
            }
        }

        /// <summary>Form of <see cref="ValidateAndOptimizeItemBasedTransactionAsync{TMaster,TDetail}"/> that takes the line type from the master.</summary>
        protected Task ValidateAndOptimizeItemBasedTransactionAsync<TDetail>(ITransactionMaster<TDetail> model, ITransactionMaster<TDetail>? existing)
            where TDetail : class, IItemDetailLine
            => ValidateAndOptimizeItemBasedTransactionAsync<ITransactionMaster<TDetail>, TDetail>(model, existing);

        /// <summary>
        /// Recalculates line amounts, discounts, taxes and the document totals (see
        /// <see cref="FiscalCalculationEngine.CalculateTransactionTotals{TMaster,TDetail}"/>).
        /// </summary>
        protected static void CalculateTotals<TDetail>(ITransactionMaster<TDetail> model, Preference preference)
            where TDetail : class, IFinancialLine
        {
            FiscalCalculationEngine.CalculateTransactionTotals<ITransactionMaster<TDetail>, TDetail>(model, preference);
        }

        /// <summary>
        /// Rounds the document's grand total as the preferences ask and keeps the difference in
        /// RoundOffAmount (posted to the round-off account). With round-off off, the total stays at the
        /// amount precision and RoundOffAmount is zero.
        /// </summary>
        protected static void ApplyRoundOff<TDetail>(ITransactionMaster<TDetail> model, Preference? preference)
            where TDetail : class, IFinancialLine
        {
            int amountDecimals = Math.Clamp(preference?.AmountDecimalPlaces ?? 2, 2, 4);
            decimal gross = model.TotalTaxableAmount + model.TotalTaxAmount;

            // RoundOffMode.Full: the grand total goes to the nearest whole unit.
            decimal rounded = preference?.EnableRoundOff == true
                ? Math.Round(gross, 0, MidpointRounding.AwayFromZero)
                : Math.Round(gross, amountDecimals, MidpointRounding.AwayFromZero);

            model.RoundOffAmount = rounded - gross;
            model.TotalAmountWithTax = rounded;
        }

        /// <summary>
        /// Batch-tracked lines that name batches must name exactly the line's quantity.
        /// </summary>
        protected static void ValidateBatchAllocationsMatchQty<TLine>(IEnumerable<TLine> lines)
            where TLine : IStockPostingLine
        {
            foreach (var line in lines)
            {
                if (line.SelectedItem == null || !StockPostingHelper.IsBatchTracked(line.SelectedItem.TrackingMethod)) continue;
                if (line.BatchAllocations == null || !line.BatchAllocations.Any()) continue;

                decimal allocated = line.BatchAllocations.Sum(a => a.Qty);
                if (allocated != line.Qty)
                    throw new InvalidOperationException(
                        $"Batch allocation for '{line.ItemName}' must exactly equal {line.Qty:N2} (currently {allocated:N2}).");
            }
        }

        /// <summary>
        /// Applies the line-warehouse rules of a document whose lines carry their own warehouse: the lines
        /// <paramref name="appliesTo"/> selects keep (or leave empty, to take the document's warehouse) a
        /// warehouse of the document's branch that the user may use; with multi-warehouse transactions off
        /// they all use one warehouse. Other lines, and lines of non-stock items, carry no warehouse.
        /// </summary>
        protected async Task ApplyLineWarehouseRulesAsync<TLine>(List<TLine> lines, int branchId, int? warehouseId, int userId, Preference preferences,
            IUserBranchAccessRepository userAccessRepo, Func<TLine, bool> appliesTo)
            where TLine : IStockPostingLine, IWarehouseLine
        {
            var used = new HashSet<int>();
            foreach (var line in lines)
            {
                int typeId = line.SelectedItem?.TypeId ?? 0;
                bool isStock = typeId == ItemType.Goods || typeId == ItemType.InventoryAssembly;
                if (!isStock || !appliesTo(line))
                {
                    line.WarehouseId = null;
                    continue;
                }
                if (line.WarehouseId is not > 0)
                {
                    line.WarehouseId = null;
                    if (warehouseId is > 0) used.Add(warehouseId.Value);
                    continue;
                }

                if (!await userAccessRepo.ValidateAccessAsync(userId, branchId, line.WarehouseId))
                    throw new InvalidOperationException($"You do not have access to the warehouse selected for '{line.ItemName}' in this branch.");
                used.Add(line.WarehouseId.Value);
            }

            if (!preferences.AllowMultiWarehouseInTransaction && used.Count > 1)
                throw new InvalidOperationException("All lines must use the same warehouse. Turn on multi-warehouse transactions in Preferences to take stock from several warehouses.");
        }

        /// <summary>
        /// Refuses to move a receipt's date past the consumption of its stock: a batch it received may not
        /// be issued before the new date, and (without negative stock) the item's other stock must cover
        /// every issue between the old and the new date.
        /// </summary>
        protected async Task ValidateStockInDateNotMovedPastConsumptionAsync(IDbConnection cn, IDbTransaction? transaction,
            string refType, int refTrId, DateTime newDate, bool allowNegativeStock)
        {
            SqlQuery = @"
SELECT DISTINCT o.`BatchNumber`
FROM `TblStockLedger` r
INNER JOIN `TblStockLedger` o ON o.`ItemId` = r.`ItemId` AND o.`BatchNumber` = r.`BatchNumber` AND o.`Flow` = -1
    AND NOT (o.`RefType` = r.`RefType` AND o.`RefTrId` = r.`RefTrId`)
WHERE r.`RefType` = @RefType AND r.`RefTrId` = @RefTrId AND r.`Flow` = 1 AND r.`IsRootBatch` = 1
  AND r.`BatchNumber` IS NOT NULL AND o.`TranDate` < @NewDate;";
            var batches = (await cn.QueryAsync<string>(SqlQuery, new { RefType = refType, RefTrId = refTrId, NewDate = newDate.Date }, transaction)).ToList();
            if (batches.Any())
                throw new InvalidOperationException(
                    $"The date cannot be moved to {newDate:dd-MMM-yyyy}: batch(es) {string.Join(", ", batches)} received by this document were used before that date.");

            if (allowNegativeStock) return;

            SqlQuery = @"
SELECT `ItemId`, `WarehouseId`, `StockStatus`, MIN(`TranDate`) AS OldDate
FROM `TblStockLedger`
WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId AND `Flow` = 1 AND `BatchNumber` IS NULL
GROUP BY `ItemId`, `WarehouseId`, `StockStatus`;";
            var slices = await cn.QueryAsync<(int ItemId, int WarehouseId, int StockStatus, DateTime OldDate)>(
                SqlQuery, new { RefType = refType, RefTrId = refTrId }, transaction);
            foreach (var s in slices.Where(s => s.OldDate.Date < newDate.Date))
            {
                // Running balance of the item's other movements up to the day before the new date.
                SqlQuery = @"
SELECT DATE(`TranDate`) AS Day, SUM(`Flow` * `BaseQty`) AS Net
FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `StockStatus` = @StockStatus
  AND `TranDate` < @NewDate AND NOT (`RefType` = @RefType AND `RefTrId` = @RefTrId)
GROUP BY DATE(`TranDate`)
ORDER BY Day;";
                var days = await cn.QueryAsync<(DateTime Day, decimal Net)>(SqlQuery,
                    new { s.ItemId, s.WarehouseId, s.StockStatus, NewDate = newDate.Date, RefType = refType, RefTrId = refTrId }, transaction);
                decimal balance = 0;
                foreach (var d in days)
                {
                    balance += d.Net;
                    if (d.Day >= s.OldDate.Date && balance < 0)
                    {
                        string name = await cn.ExecuteScalarAsync<string>("SELECT `ItemName` FROM `TblItem` WHERE `ItemId` = @ItemId;", new { s.ItemId }, transaction);
                        throw new InvalidOperationException(
                            $"The date cannot be moved to {newDate:dd-MMM-yyyy}: '{name}' received by this document was used on {d.Day:dd-MMM-yyyy}.");
                    }
                }
            }
        }

        #endregion

        #region Stock posting and cost

        /// <summary>
        /// Loads an item with its units on the posting connection.
        /// </summary>
        protected async Task<Item> GetFullItemForPostingAsync(IDbConnection cn, IDbTransaction? transaction, int itemId)
        {
            SqlQuery = "SELECT * FROM `TblItem` WHERE `ItemId` = @ItemId;";
            var item = await cn.QuerySingleOrDefaultAsync<Item>(SqlQuery, new { ItemId = itemId }, transaction)
                ?? throw new InvalidOperationException($"Item #{itemId} was not found.");

            SqlQuery = @"
SELECT iu.*, u.`Name` AS UnitName, u.`Code` AS UnitCode
FROM `TblItemUnit` iu
LEFT JOIN `TblUnits` u ON u.`Id` = iu.`UnitId`
WHERE iu.`ItemId` = @ItemId;";
            item.Units = (await cn.QueryAsync<ItemUnit>(SqlQuery, new { ItemId = itemId }, transaction)).ToList();
            return item;
        }

        /// <summary>
        /// Posts a stock-in for the document's stock lines at each line's own cost (taxable amount per base
        /// unit, converted at <paramref name="modelExchangeRate"/>). Batch-tracked lines post their batch
        /// allocations; a shortfall starts a new batch when the preferences auto-create batches.
        /// </summary>
        protected async Task PostStockInAsync<TLine>(IDbConnection cn, IDbTransaction? transaction, int? warehouseId, DateTime tranDate,
            int refTrId, string refType, IEnumerable<TLine> lines, Preference? preferences, decimal modelExchangeRate = 1m)
            where TLine : IStockPostingLine
        {
            // Items that always take a manually entered batch never get one created for them.
            var requests = new List<StockMovementRequest>();
            var manualBatchRequests = new List<StockMovementRequest>();
            foreach (var line in lines)
            {
                var (item, pack) = await StockItemOfLineAsync(cn, transaction, line);
                if (item == null) continue;

                int lineWarehouse = WarehouseOf(line, warehouseId, refType);
                var request = NewRequest(line, item, pack, lineWarehouse, StockFlow.In, tranDate, refType, refTrId);
                request.UnitCost = LineBaseUnitCost(line, pack, modelExchangeRate > 0 ? modelExchangeRate : 1m);
                if (StockPostingHelper.IsBatchTracked(item.TrackingMethod))
                    request.ManualAllocations = ToBaseAllocations(line.BatchAllocations, pack);
                (item.AlwaysManualBatch ? manualBatchRequests : requests).Add(request);
            }
            if (!requests.Any() && !manualBatchRequests.Any()) return;

            var settings = await StockPostingHelper.GetBatchAllocationSettingsAsync(cn, transaction);
            settings.AutoCreateBatchOnStockIn = preferences?.AutoCreateBatchOnStockIn ?? false;
            await StockPostingHelper.PostAsync(cn, transaction, requests, preferences?.AllowNegativeStock ?? false, settings);

            settings.AutoCreateBatchOnStockIn = false;
            await StockPostingHelper.PostAsync(cn, transaction, manualBatchRequests, preferences?.AllowNegativeStock ?? false, settings);
        }

        /// <summary>
        /// Posts a stock-out for the document's stock lines at the issue cost. Batch-tracked lines take the
        /// batches they name; with auto batch allocation on, the rest is picked by the allocation rule.
        /// Without negative stock allowed, a line may not take more than is on hand.
        /// </summary>
        protected async Task PostStockOutAsync<TLine>(IDbConnection cn, IDbTransaction? transaction, int? warehouseId, DateTime tranDate,
            int refTrId, string refType, IEnumerable<TLine> lines, Preference? preferences)
            where TLine : IStockPostingLine
        {
            var requests = new List<StockMovementRequest>();
            bool autoAllocate = preferences?.IsAutoBatchAllocation ?? false;
            foreach (var line in lines)
            {
                var (item, pack) = await StockItemOfLineAsync(cn, transaction, line);
                if (item == null) continue;

                int lineWarehouse = WarehouseOf(line, warehouseId, refType);
                var request = NewRequest(line, item, pack, lineWarehouse, StockFlow.Out, tranDate, refType, refTrId);
                if (StockPostingHelper.IsBatchTracked(item.TrackingMethod))
                {
                    decimal allocated = line.BatchAllocations?.Sum(a => a.Qty) ?? 0m;
                    if (autoAllocate ? allocated > line.Qty : allocated != line.Qty)
                        throw new InvalidOperationException(
                            $"Batch allocation for '{line.ItemName}' must exactly equal {line.Qty:N2} (currently {allocated:N2}).");
                    request.ManualAllocations = ToBaseAllocations(line.BatchAllocations, pack);
                }
                requests.Add(request);
            }
            if (!requests.Any()) return;

            await StockPostingHelper.PostAsync(cn, transaction, requests, preferences?.AllowNegativeStock ?? false);
        }

        /// <summary>
        /// Re-posts an edited document's stock-in: its earlier rows are removed (the period must be open)
        /// and the lines posted afresh. A batch it received that other documents have used must still be
        /// received in full.
        /// </summary>
        protected async Task ReconcileStockInAsync<TLine>(IDbConnection cn, IDbTransaction? transaction, int? warehouseId, DateTime tranDate,
            int refTrId, string refType, IEnumerable<TLine> lines, Preference? preferences, decimal modelExchangeRate = 1m)
            where TLine : IStockPostingLine
        {
            var consumed = await GetBatchesConsumedElsewhereAsync(cn, transaction, refType, refTrId);
            await DeleteStockRowsAsync(cn, transaction, refType, refTrId);
            await PostStockInAsync(cn, transaction, warehouseId, tranDate, refTrId, refType, lines, preferences, modelExchangeRate);

            if (consumed.Any())
            {
                SqlQuery = @"
SELECT DISTINCT sl.`BatchNumber`
FROM `TblStockLedger` sl
WHERE sl.`BatchNumber` IN @Batches
GROUP BY sl.`ItemId`, sl.`WarehouseId`, sl.`BatchNumber`, sl.`StockStatus`
HAVING SUM(sl.`Flow` * sl.`BaseQty`) < 0;";
                var shortBatches = (await cn.QueryAsync<string>(SqlQuery, new { Batches = consumed }, transaction)).ToList();
                if (shortBatches.Any())
                    throw new InvalidOperationException(
                        $"This change would remove stock of batch(es) {string.Join(", ", shortBatches)} that other transactions have already used. Reverse those transactions first.");
            }
        }

        /// <summary>
        /// Re-posts an edited document's stock-out: its earlier rows are removed (the period must be open)
        /// and the lines posted afresh at the current issue cost.
        /// </summary>
        protected async Task ReconcileStockOutAsync<TLine>(IDbConnection cn, IDbTransaction? transaction, int? warehouseId, DateTime tranDate,
            int refTrId, string refType, IEnumerable<TLine> lines, Preference? preferences)
            where TLine : IStockPostingLine
        {
            await DeleteStockRowsAsync(cn, transaction, refType, refTrId);
            await PostStockOutAsync(cn, transaction, warehouseId, tranDate, refTrId, refType, lines, preferences);
        }

        /// <summary>
        /// Current unit cost (per base unit) of an item's regular stock in a warehouse, optionally of one
        /// batch — the moving average, else the average receipt cost, else the item's own cost.
        /// </summary>
        protected static Task<decimal> ResolveCogsUnitCostAsync(IDbConnection cn, IDbTransaction? transaction, int itemId, int warehouseId, string? batchNumber)
            => StockPostingHelper.GetAverageUnitCostAsync(cn, transaction, itemId, warehouseId, batchNumber, StockStatus.Available, DateTime.Now, null, null);

        /// <summary>
        /// A line's cost per base unit: its taxable amount (after discounts, before tax) in the base
        /// currency, spread over the base quantity.
        /// </summary>
        protected static decimal LineBaseUnitCost(IStockPostingLine line, decimal pack, decimal exchangeRate)
        {
            decimal baseQty = line.Qty * (pack > 0 ? pack : 1m);
            return baseQty > 0 ? Math.Round(line.LineTaxableAmount * exchangeRate / baseQty, 6) : 0m;
        }

        /// <summary>Value posted per document line for one flow (see <see cref="StockPostingHelper.GetPostedValueByDetailAsync"/>).</summary>
        protected static Task<Dictionary<int, decimal>> GetPostedValueByDetailAsync(IDbConnection cn, IDbTransaction? transaction,
            string refType, int refTrId, StockFlow flow = StockFlow.Out)
            => StockPostingHelper.GetPostedValueByDetailAsync(cn, transaction, refType, refTrId, flow);

        /// <summary>True when a stock request is for a batch-tracked item.</summary>
        protected static bool IsBatchTracked(StockMovementRequest request) => StockPostingHelper.IsBatchTracked(request.TrackingMethod);

        private async Task<(Item? Item, decimal Pack)> StockItemOfLineAsync(IDbConnection cn, IDbTransaction? transaction, IStockPostingLine line)
        {
            var item = line.SelectedItem;
            if (item == null || item.Units == null || !item.Units.Any())
                item = line.SelectedItem = await GetFullItemForPostingAsync(cn, transaction, line.ItemId);

            // Only goods and assemblies are stocked.
            if (item.TypeId != ItemType.Goods && item.TypeId != ItemType.InventoryAssembly) return (null, 0m);

            var unit = item.Units.FirstOrDefault(u => u.UnitId == line.UnitId) ?? line.SelectedUnit
                ?? throw new InvalidOperationException($"Unknown unit for item '{line.ItemName ?? item.ItemName}'.");
            return (item, unit.Pack > 0 ? unit.Pack : 1m);
        }

        private static int WarehouseOf(IStockPostingLine line, int? warehouseId, string refType)
        {
            if (line is IWarehouseLine { WarehouseId: > 0 } own) return own.WarehouseId.Value;
            if (warehouseId is > 0) return warehouseId.Value;
            throw new InvalidOperationException($"A warehouse is required to post the stock of this {refType}.");
        }

        private static StockMovementRequest NewRequest(IStockPostingLine line, Item item, decimal pack, int warehouseId, StockFlow flow,
            DateTime tranDate, string refType, int refTrId) => new()
        {
            ItemId = line.ItemId,
            WarehouseId = warehouseId,
            UnitId = line.UnitId,
            Pack = pack,
            Qty = line.Qty,
            Flow = flow,
            TranDate = tranDate,
            RefType = refType,
            RefTrId = refTrId,
            RefDtlId = line.Id,
            TrackingMethod = item.TrackingMethod
        };

        private static List<BatchAllocation> ToBaseAllocations(IEnumerable<BatchAllocation>? allocations, decimal pack) =>
            (allocations ?? Enumerable.Empty<BatchAllocation>())
                .Where(a => a.Qty > 0)
                .Select(a => new BatchAllocation
                {
                    BatchNumber = a.BatchNumber ?? "",
                    ManBatchNumber = a.ManBatchNumber,
                    ExpiryDate = a.ExpiryDate,
                    BestBeforeDate = a.BestBeforeDate,
                    AlertDate = a.AlertDate,
                    StockStatus = a.StockStatus,
                    Qty = a.Qty * pack
                })
                .ToList();

        private async Task DeleteStockRowsAsync(IDbConnection cn, IDbTransaction? transaction, string refType, int refTrId)
        {
            await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, refType, refTrId, "changed");
            SqlQuery = "DELETE FROM `TblStockLedger` WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId;";
            await cn.ExecuteAsync(SqlQuery, new { RefType = refType, RefTrId = refTrId }, transaction);
        }

        #endregion

        #region Batches

        /// <summary>
        /// Reads a result set of ledger batch rows (<c>Id, RefDtlId, BatchNumber, ManBatchNumber, ExpiryDate,
        /// BestBeforeDate, AlertDate, Qty</c>) into each document line's batch allocations, keyed by line id.
        /// </summary>
        protected static async Task<Dictionary<int, List<BatchAllocation>>> GetBatchAllocationsByDetailIdAsync(SqlMapper.GridReader multi)
        {
            var rows = await multi.ReadAsync<(long Id, int? RefDtlId, string? BatchNumber, string? ManBatchNumber,
                DateTime? ExpiryDate, DateTime? BestBeforeDate, DateTime? AlertDate, decimal Qty)>();
            return rows
                .Where(r => r.RefDtlId.HasValue)
                .GroupBy(r => r.RefDtlId!.Value)
                .ToDictionary(g => g.Key, g => g
                    .GroupBy(r => r.BatchNumber ?? "")
                    .Select(b => new BatchAllocation
                    {
                        BatchNumber = b.Key,
                        ManBatchNumber = b.First().ManBatchNumber,
                        ExpiryDate = b.First().ExpiryDate,
                        BestBeforeDate = b.First().BestBeforeDate,
                        AlertDate = b.First().AlertDate,
                        Qty = b.Sum(r => r.Qty)
                    })
                    .ToList());
        }

        /// <summary>
        /// Batches a document created (its root stock-in rows) that other documents have since issued.
        /// </summary>
        protected async Task<List<string>> GetBatchesConsumedElsewhereAsync(IDbConnection cn, IDbTransaction? transaction, string refType, int refTrId)
        {
            SqlQuery = @"
SELECT DISTINCT r.`BatchNumber`
FROM `TblStockLedger` r
INNER JOIN `TblStockLedger` o ON o.`ItemId` = r.`ItemId` AND o.`BatchNumber` = r.`BatchNumber` AND o.`Flow` = -1
    AND NOT (o.`RefType` = r.`RefType` AND o.`RefTrId` = r.`RefTrId`)
WHERE r.`RefType` = @RefType AND r.`RefTrId` = @RefTrId AND r.`Flow` = 1 AND r.`IsRootBatch` = 1 AND r.`BatchNumber` IS NOT NULL
ORDER BY r.`BatchNumber`;";
            return (await cn.QueryAsync<string>(SqlQuery, new { RefType = refType, RefTrId = refTrId }, transaction)).ToList();
        }

        #endregion

        #region Linked documents: converted quantities and status

        private static readonly int[] LiveInvoiceExcluded =
        {
            (int)InvoiceStatus.Draft, (int)InvoiceStatus.Cancelled, (int)InvoiceStatus.CancelledDraft,
            (int)InvoiceStatus.Deleted, (int)InvoiceStatus.Rejected, (int)InvoiceStatus.Void
        };
        private static readonly int[] LiveBillExcluded =
        {
            (int)BillStatus.Draft, (int)BillStatus.Canceled, (int)BillStatus.Cancelled, (int)BillStatus.Reversed, (int)BillStatus.Void
        };
        private static readonly int[] LiveDeliveryNoteExcluded = { (int)DeliveryNoteStatus.Draft, (int)DeliveryNoteStatus.Cancelled };
        private static readonly int[] LiveGoodsReceiptExcluded =
        {
            (int)GoodsReceiptStatus.Draft, (int)GoodsReceiptStatus.Canceled, (int)GoodsReceiptStatus.Void
        };

        /// <summary>
        /// Rebuilds a Sales Order line's delivered (Delivery Notes) and directly invoiced (Invoices not
        /// taken from a Delivery Note) quantities from the live documents.
        /// </summary>
        protected async Task SyncSoLineConvertedQtyAsync(IDbConnection cn, IDbTransaction? transaction, int soDetailId)
        {
            SqlQuery = @"
UPDATE `TblSalesOrderDetail` SET
    `ConvertedQtyToDN` = (
        SELECT COALESCE(SUM(dd.`Qty`), 0) FROM `TblDeliveryNoteDetail` dd
        INNER JOIN `TblDeliveryNoteMaster` dm ON dm.`Id` = dd.`DeliveryNoteId` AND dm.`Status` NOT IN @DnExcluded
        WHERE dd.`SourceSalesOrderDetailId` = @Id),
    `ConvertedQtyToDirectInvoice` = (
        SELECT COALESCE(SUM(id.`Qty`), 0) FROM `TblInvoiceDetail` id
        INNER JOIN `TblInvoiceMaster` im ON im.`Id` = id.`InvoiceId` AND im.`Status` NOT IN @InvoiceExcluded
        WHERE id.`SourceSalesOrderDetailId` = @Id AND id.`SourceDeliveryNoteDetailId` IS NULL)
WHERE `Id` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = soDetailId, DnExcluded = LiveDeliveryNoteExcluded, InvoiceExcluded = LiveInvoiceExcluded }, transaction);
        }

        /// <summary>Rebuilds a Delivery Note line's invoiced quantity from the live Invoices taken from it.</summary>
        protected async Task SyncDnLineConvertedQtyAsync(IDbConnection cn, IDbTransaction? transaction, int dnDetailId)
        {
            SqlQuery = @"
UPDATE `TblDeliveryNoteDetail` SET
    `ConvertedQtyToInvoice` = (
        SELECT COALESCE(SUM(id.`Qty`), 0) FROM `TblInvoiceDetail` id
        INNER JOIN `TblInvoiceMaster` im ON im.`Id` = id.`InvoiceId` AND im.`Status` NOT IN @InvoiceExcluded
        WHERE id.`SourceDeliveryNoteDetailId` = @Id)
WHERE `Id` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = dnDetailId, InvoiceExcluded = LiveInvoiceExcluded }, transaction);
        }

        /// <summary>
        /// Rebuilds a Purchase Order line's received (Goods Receipts) and directly billed (Bills not taken
        /// from a Goods Receipt) quantities from the live documents.
        /// </summary>
        protected async Task SyncPoLineConvertedQtyAsync(IDbConnection cn, IDbTransaction? transaction, int poDetailId)
        {
            SqlQuery = @"
UPDATE `TblPurchaseOrderDetail` SET
    `ConvertedQtyToGR` = (
        SELECT COALESCE(SUM(gd.`Qty`), 0) FROM `TblGoodsReceiptDetail` gd
        INNER JOIN `TblGoodsReceiptMaster` gm ON gm.`Id` = gd.`GoodsReceiptId` AND gm.`Status` NOT IN @GrExcluded
        WHERE gd.`SourcePurchaseOrderDetailId` = @Id),
    `ConvertedQtyToDirectBill` = (
        SELECT COALESCE(SUM(bd.`Qty`), 0) FROM `TblBillDetail` bd
        INNER JOIN `TblBillMaster` bm ON bm.`Id` = bd.`BillId` AND bm.`Status` NOT IN @BillExcluded
        WHERE bd.`SourcePurchaseOrderDetailId` = @Id AND bd.`SourceGoodsReceiptDetailId` IS NULL)
WHERE `Id` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = poDetailId, GrExcluded = LiveGoodsReceiptExcluded, BillExcluded = LiveBillExcluded }, transaction);
        }

        protected async Task<int> GetPoIdForDetailAsync(
            IDbConnection cn,
            IDbTransaction? transaction,
            int poDetailId)
        {
            string sql = @"SELECT `PurchaseOrderId` FROM `TblPurchaseOrderDetail` WHERE `Id` = @Id;";
            return await cn.ExecuteScalarAsync<int>(sql, new { Id = poDetailId }, transaction);
        }

        /// <summary>Rebuilds a Goods Receipt line's billed quantity from the live Bills taken from it.</summary>
        protected async Task SyncGrLineConvertedQtyAsync(IDbConnection cn, IDbTransaction? transaction, int grDetailId)
        {
            SqlQuery = @"
UPDATE `TblGoodsReceiptDetail` SET
    `ConvertedQtyToBill` = (
        SELECT COALESCE(SUM(bd.`Qty`), 0) FROM `TblBillDetail` bd
        INNER JOIN `TblBillMaster` bm ON bm.`Id` = bd.`BillId` AND bm.`Status` NOT IN @BillExcluded
        WHERE bd.`SourceGoodsReceiptDetailId` = @Id)
WHERE `Id` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = grDetailId, BillExcluded = LiveBillExcluded }, transaction);
        }

        /// <summary>
        /// Sets a confirmed Sales Order's status from its lines: nothing delivered or invoiced yet = Open,
        /// some = PartiallyConverted, every line in full = FullyConverted. Drafts and cancelled orders keep theirs.
        /// </summary>
        protected async Task RecalculateSoStatusAsync(IDbConnection cn, IDbTransaction? transaction, int salesOrderId, int userId)
        {
            await RecalculateConversionStatusAsync(cn, transaction, "SalesOrder", "TblSalesOrderMaster", "TblSalesOrderDetail", "SalesOrderId",
                "d.`ConvertedQtyToDN` + d.`ConvertedQtyToDirectInvoice`", salesOrderId, userId,
                new[] { (int)SalesOrderStatus.Draft, (int)SalesOrderStatus.Cancelled },
                (int)SalesOrderStatus.Open, (int)SalesOrderStatus.PartiallyConverted, (int)SalesOrderStatus.FullyConverted,
                s => ((SalesOrderStatus)s).ToString());
        }

        /// <summary>
        /// Sets a confirmed Purchase Order's status from its lines (received or directly billed): Open,
        /// PartiallyConverted or FullyConverted. Drafts and cancelled orders keep theirs.
        /// </summary>
        protected async Task RecalculatePoStatusAsync(IDbConnection cn, IDbTransaction? transaction, int purchaseOrderId, int userId)
        {
            await RecalculateConversionStatusAsync(cn, transaction, "PurchaseOrder", "TblPurchaseOrderMaster", "TblPurchaseOrderDetail", "PurchaseOrderId",
                "d.`ConvertedQtyToGR` + d.`ConvertedQtyToDirectBill`", purchaseOrderId, userId,
                new[] { (int)PurchaseOrderStatus.Draft, (int)PurchaseOrderStatus.Cancelled },
                (int)PurchaseOrderStatus.Open, (int)PurchaseOrderStatus.PartiallyConverted, (int)PurchaseOrderStatus.FullyConverted,
                s => ((PurchaseOrderStatus)s).ToString());
        }

        /// <summary>
        /// Sets a posted Delivery Note's status from its invoiced lines (a line made for goods already
        /// invoiced counts in full): Open, PartiallyConverted or FullyConverted. Drafts and cancelled notes keep theirs.
        /// </summary>
        protected async Task RecalculateDnStatusAsync(IDbConnection cn, IDbTransaction? transaction, int deliveryNoteId, int userId)
        {
            await RecalculateConversionStatusAsync(cn, transaction, "DeliveryNote", "TblDeliveryNoteMaster", "TblDeliveryNoteDetail", "DeliveryNoteId",
                "CASE WHEN d.`SourceInvoiceDetailId` IS NOT NULL THEN d.`Qty` ELSE d.`ConvertedQtyToInvoice` END", deliveryNoteId, userId,
                new[] { (int)DeliveryNoteStatus.Draft, (int)DeliveryNoteStatus.Cancelled },
                (int)DeliveryNoteStatus.Open, (int)DeliveryNoteStatus.PartiallyConverted, (int)DeliveryNoteStatus.FullyConverted,
                s => ((DeliveryNoteStatus)s).ToString());
        }

        /// <summary>
        /// Sets a received Goods Receipt's status from its billed lines: Billed when every line is billed in
        /// full, else Received. Drafts, cancelled, void and closed receipts keep theirs.
        /// </summary>
        protected async Task RecalculateGrStatusAsync(IDbConnection cn, IDbTransaction? transaction, int goodsReceiptId, int userId)
        {
            await RecalculateConversionStatusAsync(cn, transaction, "GoodsReceipt", "TblGoodsReceiptMaster", "TblGoodsReceiptDetail", "GoodsReceiptId",
                "d.`ConvertedQtyToBill`", goodsReceiptId, userId,
                new[] { (int)GoodsReceiptStatus.Draft, (int)GoodsReceiptStatus.Canceled, (int)GoodsReceiptStatus.Void, (int)GoodsReceiptStatus.Closed },
                (int)GoodsReceiptStatus.Received, (int)GoodsReceiptStatus.Received, (int)GoodsReceiptStatus.Billed,
                s => ((GoodsReceiptStatus)s).ToString());
        }

        private async Task RecalculateConversionStatusAsync(IDbConnection cn, IDbTransaction? transaction, string refType,
            string masterTable, string detailTable, string masterKey, string convertedExpr, int id, int userId,
            int[] keptStatuses, int open, int partial, int full, Func<int, string> statusName)
        {
            SqlQuery = $"SELECT `Status` FROM `{masterTable}` WHERE `Id` = @Id;";
            int? current = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = id }, transaction);
            if (current == null || keptStatuses.Contains(current.Value)) return;

            SqlQuery = $@"
SELECT COUNT(*) AS LineCount,
       COALESCE(SUM(CASE WHEN {convertedExpr} >= d.`Qty` THEN 1 ELSE 0 END), 0) AS FullLines,
       COALESCE(SUM(CASE WHEN {convertedExpr} > 0 THEN 1 ELSE 0 END), 0) AS TouchedLines
FROM `{detailTable}` d WHERE d.`{masterKey}` = @Id;";
            var (lines, fullLines, touchedLines) = await cn.QuerySingleAsync<(int LineCount, int FullLines, int TouchedLines)>(SqlQuery, new { Id = id }, transaction);

            int status = lines > 0 && fullLines == lines ? full
                : touchedLines > 0 ? partial
                : open;
            if (status == current.Value) return;

            SqlQuery = $"UPDATE `{masterTable}` SET `Status` = @Status WHERE `Id` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Status = status, Id = id }, transaction);
            await ActivityLogHelper.LogAsync(cn, transaction, refType, id, "StatusChanged",
                $"Status changed from {statusName(current.Value)} to {statusName(status)}.", userId);
        }

        #endregion

        #region Journal rows and price lookups

        /// <summary>
        /// One journal line: account, debit/credit and narration, optionally tied to an item. The caller
        /// stamps the document (date, reference, branch, party) onto its rows before posting them.
        /// </summary>
        protected static JournalEntry JE(int accId, decimal dr, decimal cr, string narration, int? itemId = null) => new()
        {
            AccId = accId,
            DrAmount = dr,
            CrAmount = cr,
            Narration = narration,
            ItemId = itemId
        };

        /// <summary>
        /// A menu's price override for an item button: by portion (dishes), by unit (goods) or for the
        /// item itself (0/0, combos); null when the menu keeps the item's own price.
        /// </summary>
        protected static PosMenuPrice? Price(IEnumerable<PosMenuPrice> overrides, int itemId, int portionId, int unitId)
            => overrides.FirstOrDefault(o => o.ItemId == itemId && o.PortionId == portionId && o.UnitId == unitId);

        #endregion
    }
}
