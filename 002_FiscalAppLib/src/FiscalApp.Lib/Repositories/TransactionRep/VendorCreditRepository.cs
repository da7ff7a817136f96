/*
 * Stores vendor credits, which are returns against an already-invoiced bill, through Dapper using
 * MySQL syntax (backtick names, LAST_INSERT_ID). It offers list queries, a three-result load by
 * id, and add, update and cancel paths that each run inside one connection transaction and roll
 * back on any exception. Add and update first run ValidateAndOptimizeModelAsync, then check each
 * line against its billed quantity, recompute line amounts from the tax template, and write the
 * master and detail rows. Only Posted credits also get stock-out movements, a balanced journal and
 * a TblVendorCredit balance row. Cancel refuses once any of that balance is used, then voids the
 * master and removes the stock, journal and balance effects. The _preferences field carries fiscal
 * preferences from validation into round-off and posting, so validation has to run before them.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Models.UiModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    // Pure Return — debit note against an already-invoiced bill. Stock flows OUT (the goods go back
    // to the vendor) against the bill's purchase cost. DEBITS Accounts Payable (reduces the liability
    // — unlike a Sale Return, which credits Accounts Receivable). Registers a TblVendorCredit
    // credit balance.
    public class VendorCreditRepository : ItemTransactionRepoBase, IVendorCreditRepository, ITransactionRepository<VendorCreditMaster>
    {
        /// <summary>
        /// Instance state shared between calls. ValidateAndOptimizeModelAsync sets it,
        /// ApplyRoundOff and PostAccountingAsync read it, and PostStockOutAsync loads it itself
        /// only when it is still null. It therefore holds whatever the most recent validation on
        /// this repository object loaded.
        /// </summary>
        private Preference? _preferences;

        /// <summary>
        /// Passes the tenant context and the item and unit repositories to the base class; this
        /// class keeps no other injected state of its own.
        /// </summary>
        public VendorCreditRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo, IMasterRepository<Unit> unitRepo)
: base(tenantContext, itemRepo, unitRepo) { }

        public async Task<IEnumerable<VendorCreditMaster>> GetAllAsync()
        {
            // m.* fills the master properties and the aliased columns fill the display-only names.
            // The joins are INNER, so a credit whose vendor, currency, branch or source bill row
            // is missing does not appear in the list at all.
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, bl.`FullVchNo` AS SourceBillFullVchNo
FROM `TblVendorCreditMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblBillMaster` bl ON m.`SourceBillId` = bl.`Id`
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<VendorCreditMaster>(SqlQuery);
        }

        /// <summary>
        /// Same projection and ordering as GetAllAsync, limited to one vendor. The parameter is
        /// called ClientId because vendors are rows of TblClient, matched against the master's
        /// VendorId.
        /// </summary>
        public async Task<IEnumerable<VendorCreditMaster>> GetAllByClientAsync(int ClientId)
        {
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, bl.`FullVchNo` AS SourceBillFullVchNo
FROM `TblVendorCreditMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblBillMaster` bl ON m.`SourceBillId` = bl.`Id`
WHERE m.`VendorId` = @ClientId
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<VendorCreditMaster>(SqlQuery, new { ClientId });
        }

        /// <summary>
        /// Loads one credit in a single round trip with three result sets: header plus lines, every
        /// unit defined for the items on those lines, and the stock ledger rows its lines drew
        /// batches from. Returns null when no master row has this id.
        /// </summary>
        public async Task<VendorCreditMaster?> GetByIdAsync(int id)
        {
            // The first result set repeats the master columns once per detail line, so this map
            // keeps one master instance per id and the line objects are added to it.
            var masterDictionary = new Dictionary<int, VendorCreditMaster>();
            // Maps an ItemId to every TblItemUnit row for that item. It is filled from the second
            // result set and attached to lines as AvailableUnits.
            var itemUnitsMap = new Dictionary<int, List<ItemUnit>>();

            // Column order matters. splitOn cuts each row at the listed Id/ItemId columns, so the
            // segments must stay in the order master, vendor, tenant currency, project, detail,
            // item, item unit, tax template. Aliased columns inside a segment map onto that
            // segment's object; for example, TaxName and UnitCode land on the detail line.
            SqlQuery = @"
SELECT
    vm.Id, vm.VchTypeId, vm.VchNo, vm.FullVchNo, vm.VchDateTime,
    vm.BranchId, vm.WarehouseId, vm.VendorId, vm.SourceBillId,
    vm.Status, vm.CancelReason, vm.Reason, vm.Note, vm.CustomFieldData,
    vm.CurrencyId, vm.ExchangeRate,
    vm.TotalAmount, vm.TotalLineDiscount, vm.DocumentDiscountType, vm.DocumentDiscountValue, vm.DocumentDiscountAmount,
    vm.TotalDiscountAmount, vm.TotalAmountAfterDiscount, vm.TotalTaxableAmount, vm.TotalTaxAmount,
    vm.RoundOffAmount, vm.TotalAmountWithTax, vm.RemainingAmount, vm.ProjectId, vm.RefNumber,
    vm.UserIdAdd, vm.UserIdModify, vm.CreatedAt, vm.UpdatedAt,
    b.Name AS BranchName, w.Name AS WarehouseName, p.Code AS ProjectCode, p.Name AS ProjectName,
    v.ClientName AS VendorName, v.ClientCode AS VendorCode, cur.Code AS CurrencyCode, bl.FullVchNo AS SourceBillFullVchNo,

    v.Id, v.ClientName, v.ClientCode,

    t_cur.Id, t_cur.CurrencyId, t_cur.ExchangeRate, t_cur.IsBaseCurrency, cur.Code AS CurrencyCode, cur.Name AS CurrencyName, cur.Symbol AS CurrencySymbol,

    p.Id, p.Code, p.Name,

    vd.Id, vd.VendorCreditId, vd.LineNo, vd.ItemId, vd.Description,
    vd.UnitId, vd.TaxId, vd.Qty, vd.Rate, vd.DiscRate,
    vd.LineAmount, vd.LineDiscount, vd.LineAmountAfterDiscount, vd.DocumentDiscountAllocated,
    vd.TotalDiscount, vd.AmountAfterDiscount, vd.LineTaxableAmount, vd.LineTaxAmount, vd.LineAmountWithTax,
    vd.SourceBillDetailId, vd.ReturnToStock,
    i.ItemCode, i.ItemName, t.Name AS TaxName, um.Code AS UnitCode,

    i.ItemId, i.ItemCode, i.ItemName, i.Description, i.TrackingMethod,

    u.Id, u.ItemId, u.Pack, u.BaseSellPrice, u.IsBase,

    t.*
FROM TblVendorCreditMaster vm
LEFT JOIN TblBranch b ON vm.BranchId = b.Id
LEFT JOIN TblWarehouse w ON vm.WarehouseId = w.Id
LEFT JOIN TblClient v ON vm.VendorId = v.Id
LEFT JOIN TblBillMaster bl ON vm.SourceBillId = bl.Id
LEFT JOIN TblTenantCurrency t_cur ON vm.CurrencyId = t_cur.CurrencyId
LEFT JOIN TblCurrency cur ON cur.Id = t_cur.CurrencyId
LEFT JOIN TblProject p ON vm.ProjectId = p.Id
LEFT JOIN TblVendorCreditDetail vd ON vm.Id = vd.VendorCreditId
LEFT JOIN TblItem i ON vd.ItemId = i.ItemId
LEFT JOIN TblUnits um ON vd.UnitId = um.Id
LEFT JOIN TblItemUnit u ON vd.ItemId = u.ItemId AND vd.UnitId = u.UnitId
LEFT JOIN TblTaxTemplate t ON vd.TaxId = t.Id
WHERE vm.Id = @Id
ORDER BY vd.LineNo ASC;

SELECT tu.Id, tu.ItemId, tu.UnitId, tu.Pack, tu.IsBase, tu.BaseSellPrice,
u.Code AS UnitCode, u.Name UnitName
FROM TblItemUnit tu
LEFT JOIN TblUnits u ON tu.UnitId = u.Id
WHERE tu.ItemId IN (SELECT ItemId FROM TblVendorCreditDetail WHERE VendorCreditId = @Id);

-- Batch rows this VendorCredit drew from (Flow = -1, no IsRootBatch filter since it consumes existing batches)
SELECT `Id`, `RefDtlId`, `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`, `Qty`
FROM `TblStockLedger`
WHERE `RefType` = 'VendorCredit' AND `RefTrId` = @Id AND `Flow` = -1
ORDER BY `Id` ASC;";

            try
            {
                using var connection = DapperConnection();
                // All three statements run at once, and the grid readers below must be consumed in
                // the same order the SELECTs appear in the SQL.
                using var multi = await connection.QueryMultipleAsync(SqlQuery, new { Id = id });

                // The return value is thrown away. ToList only forces the callback to run over
                // every row, and the callback builds masterDictionary and each master's Details as
                // a side effect.
                _ = multi.Read<VendorCreditMaster>(
                    new[] { typeof(VendorCreditMaster), typeof(Client), typeof(TenantCurrency), typeof(Project), typeof(VendorCreditDetail), typeof(Item), typeof(ItemUnit), typeof(TaxTemplate) },
                    objects =>
                    {
                        var vm = (VendorCreditMaster)objects[0];
                        var v = (Client)objects[1];
                        var t_cur = (TenantCurrency)objects[2];
                        var p = (Project)objects[3];
                        var vd = (VendorCreditDetail)objects[4];
                        var i = (Item)objects[5];
                        var u = (ItemUnit)objects[6];
                        var t = (TaxTemplate)objects[7];

                        // On the first row for this id, the freshly mapped master is adopted and
                        // given an empty Details list plus the vendor, currency and project from
                        // that row; later rows reuse the stored instance.
                        if (!masterDictionary.TryGetValue(vm.Id, out var vCurrent))
                        {
                            vCurrent = vm;
                            vCurrent.Details = [];
                            vCurrent.Vendor = v;
                            vCurrent.Currency = t_cur;
                            vCurrent.project = p;
                            // StatusName is the enum member name of Status, kept for display.
                            vCurrent.StatusName = vCurrent.Status.ToString();
                            masterDictionary.Add(vCurrent.Id, vCurrent);
                        }

                        // Because of the LEFT JOIN, a credit with no detail rows still yields one
                        // row, with a null or zero-Id detail segment. This test keeps that
                        // placeholder out of Details.
                        if (vd != null && vd.Id > 0)
                        {
                            vd.SelectedItem = i;
                            vd.SelectedUnit = u;
                            vd.SelectedTax = t;
                            vCurrent.Details.Add(vd);
                        }
                        // Each of the seven splitOn entries marks where a later segment starts.
                        // The item segment begins at ItemId because that is TblItem's key column
                        // in the SELECT.
                        return vCurrent;
                    }, splitOn: "Id,Id,Id,Id,ItemId,Id,Id").ToList();

                // Phase 2: Read Unit lists and map
                var itemUnits = await multi.ReadAsync<ItemUnit>();
                // Groups unit rows by item. Several lines for the same item end up holding the
                // same list object.
                foreach (var iu in itemUnits)
                {
                    if (!itemUnitsMap.ContainsKey(iu.ItemId))
                    {
                        itemUnitsMap[iu.ItemId] = [];
                    }
                    itemUnitsMap[iu.ItemId].Add(iu);
                }

                // Batch allocations, grouped by line Id of TblVendorCreditDetail (ReferenceType=VendorCredit).
                Dictionary<int, List<BatchAllocation>> batchAllocs = await GetBatchAllocationsByDetailIdAsync(multi);

                // The query targets one id, so there is at most one master. Each of its lines gets
                // its unit list by ItemId and its batch rows by its own detail Id; a line with no
                // match in either map keeps its current value.
                var result = masterDictionary.Values.FirstOrDefault();
                if (result != null)
                {
                    foreach (var detail in result.Details)
                    {
                        if (itemUnitsMap.TryGetValue(detail.ItemId, out var units))
                        {
                            detail.AvailableUnits = units;
                        }
                        if (batchAllocs.TryGetValue(detail.Id, out var allocs))
                        {
                            detail.BatchAllocations = allocs;
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception with the same message, and the
                // original is kept as InnerException.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates a credit in one transaction. The steps are: validate, guard quantities,
        /// recompute amounts, number the voucher, insert the master and then the lines. For Posted
        /// credits only, it then posts stock, the journal and the balance row. Any exception rolls
        /// back everything done through this transaction and is rethrown.
        /// </summary>
        public async Task<bool> AddAsync(VendorCreditMaster model)
        {
            // Runs before the connection opens. It checks the add right, validates required
            // fields, numbers lines, fills _preferences and computes totals, and the later steps
            // rely on all of this.
            await ValidateAndOptimizeModelAsync(model);
            using var cn = DapperConnection();
            // BeginTransaction needs an open connection, so it is opened here if it is still
            // closed.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Over-credit guard: each line's cumulative Qty Credited (on non-void credits) must not
                // exceed its original Qty Billed.
                foreach (var line in model.Details)
                {
                    SqlQuery = @"SELECT `Qty` FROM `TblBillDetail` WHERE `Id` = @Id;";
                    // A null scalar means the bill line id in SourceBillDetailId does not exist,
                    // and the whole add stops.
                    var billedQty = await cn.ExecuteScalarAsync<decimal?>(SqlQuery, new { Id = line.SourceBillDetailId }, transaction);
                    if (billedQty is null)
                        throw new InvalidOperationException("Source bill line not found.");

                    SqlQuery = @"
SELECT COALESCE(SUM(`Qty`), 0) FROM `TblVendorCreditDetail`
WHERE `SourceBillDetailId` = @Id
  AND `VendorCreditId` IN (SELECT `Id` FROM `TblVendorCreditMaster` WHERE `Status` <> @Void);";
                    // Every status except Void counts toward the quantity already credited. This
                    // credit's own lines are not inserted yet, so none of its quantity is in this
                    // sum.
                    var alreadyCredited = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { Id = line.SourceBillDetailId, Void = (int)VendorCreditStatus.Void }, transaction);
                    // All lines of this document that point at the same bill line are summed
                    // together. Example: billed 10, other credits hold 6, and this document has
                    // two lines of 3 and 2 on that bill line; 6 + 5 = 11 > 10, so the add fails.
                    if (alreadyCredited + model.Details.Where(d => d.SourceBillDetailId == line.SourceBillDetailId).Sum(d => d.Qty) > billedQty.Value)
                        throw new InvalidOperationException($"Cannot credit more than the billed quantity for '{line.ItemName}'. Already credited: {alreadyCredited}, billed: {billedQty.Value}.");
                }

                // Recomputes every line from Rate, Qty, discount and its tax template, then sets
                // the master totals from those lines, so the stored figures come from the server's
                // calculation.
                await RecalculateAndValidateDetailsAsync(cn, transaction, model);
                // Runs after the recompute so it works on the final totals, using the preferences
                // loaded during validation.
                ApplyRoundOff(model, _preferences);
                // The vendor credit voucher type is set before numbering because
                // AssignVoucherNoAsync takes it as input.
                model.VchTypeId = 8;
                (int newVchNoValue, string generatedVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblVendorCreditMaster", "VchNo");
                model.VchNo = newVchNoValue;
                model.FullVchNo = generatedVchNo;
                // A new credit is wholly unused, so its remaining amount starts at the full grand
                // total.
                model.RemainingAmount = model.TotalAmountWithTax;

                // LAST_INSERT_ID returns the id generated on this same connection, so the scalar
                // read yields the new master id.
                SqlQuery = @"
INSERT INTO `TblVendorCreditMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `VendorId`, `SourceBillId`,
 `Status`, `Reason`, `Note`, `CustomFieldData`, `CurrencyId`, `ExchangeRate`,
 `TotalAmount`, `TotalLineDiscount`, `DocumentDiscountType`, `DocumentDiscountValue`, `DocumentDiscountAmount`,
 `TotalDiscountAmount`, `TotalAmountAfterDiscount`, `TotalTaxableAmount`, `TotalTaxAmount`, `RoundOffAmount`, `TotalAmountWithTax`,
 `RemainingAmount`, `ProjectId`, `RefNumber`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @VendorId, @SourceBillId,
 @Status, @Reason, @Note, @CustomFieldData, @CurrencyId, @ExchangeRate,
 @TotalAmount, @TotalLineDiscount, @DocumentDiscountType, @DocumentDiscountValue, @DocumentDiscountAmount,
 @TotalDiscountAmount, @TotalAmountAfterDiscount, @TotalTaxableAmount, @TotalTaxAmount, @RoundOffAmount, @TotalAmountWithTax,
 @RemainingAmount, @ProjectId, @RefNumber, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, BuildMasterParams(model), transaction);
                model.Id = newId;

                // Runs right after the master insert, with the new id and the VendorCredit source
                // type, before any lines or balance rows exist.
                await CreditLeftoverGuard.ClearForNewVendorDocumentAsync(cn, transaction, newId, VendorCreditSourceType.VendorCredit);

                // No detail rows exist yet for the new id, so every line is inserted and receives
                // its new Id. Stock posting then uses that Id as RefDtlId.
                await SaveDetailsAsync(cn, transaction, model);

                // A Draft stops after the document rows. No stock movement, journal or balance row
                // is written until the status is Posted.
                if (model.Status == VendorCreditStatus.Posted)
                {
                    await PostStockOutAsync(cn, transaction, model);
                    await PostAccountingAsync(cn, transaction, model);

                    // Amount and RemainingAmount both start at the grand total. CancelAsync and
                    // UpdateAsync later treat the gap between them as the part already used.
                    SqlQuery = @"
INSERT INTO `TblVendorCredit` (`VendorId`, `SourceType`, `SourceTrId`, `Amount`, `RemainingAmount`)
VALUES (@VendorId, @SourceType, @SourceTrId, @Amount, @Amount);";
                    await cn.ExecuteAsync(SqlQuery, new
                    {
                        model.VendorId,
                        SourceType = (int)VendorCreditSourceType.VendorCredit,
                        SourceTrId = newId,
                        Amount = model.TotalAmountWithTax
                    }, transaction);
                }

                // Two log entries are written, one on the credit and one on its source bill, both
                // through the transaction so a rollback discards them too.
                await ActivityLogHelper.LogAsync(cn, transaction, "VendorCredit", model.Id, "Created",
                    $"Vendor Credit {model.FullVchNo} created for {model.TotalAmountWithTax:N2}.", model.UserIdAdd);
                await ActivityLogHelper.LogAsync(cn, transaction, "Bill", model.SourceBillId, "VendorCreditCreated",
                    $"Vendor Credit {model.FullVchNo} issued for {model.TotalAmountWithTax:N2} against this bill.", model.UserIdAdd);

                transaction.Commit();
                // Failures throw rather than return false, so this flag is false only if the new
                // id comes back as 0 or less.
                return newId > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Voids a credit and undoes its effects in one transaction. The order is: used-balance
        /// check, status update, the stock check, deletion of stock ledger rows, journal reversal,
        /// deletion of the balance row, then logs.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            // The cancel right is checked up front, before a connection or transaction is opened.
            await EnsureCancelRightAsync(userId, AppActivity.VendorCredit, "vendor credits");
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Block cancellation once any part of the credit has been used.
                SqlQuery = @"
SELECT COALESCE(cc.`Amount`, 0) - COALESCE(cc.`RemainingAmount`, 0)
FROM `TblVendorCredit` cc
WHERE cc.`SourceType` = @SourceType AND cc.`SourceTrId` = @Id;";
                var usedAmount = await cn.ExecuteScalarAsync<decimal?>(
                    SqlQuery,
                    new { SourceType = (int)VendorCreditSourceType.VendorCredit, Id = id },
                    transaction);
                if ((usedAmount ?? 0m) > 0m)
                    throw new InvalidOperationException("This vendor credit has already been partially or fully used and cannot be cancelled.");

                // The status change comes before the stock check, but if that check throws, the
                // rollback undoes the update.
                SqlQuery = @"
UPDATE `TblVendorCreditMaster`
SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, new
                {
                    Status = (int)VendorCreditStatus.Void,
                    Reason = reason,
                    UserId = userId,
                    Id = id
                }, transaction);

                // Called before any stock rows are removed, with the document type, id and action
                // as arguments.
                await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "VendorCredit", id, "changed");

                // Removes every stock ledger row this credit wrote, whatever its flow, instead of
                // posting reversing movements.
                SqlQuery = @"DELETE FROM `TblStockLedger` WHERE `RefType` = 'VendorCredit' AND `RefTrId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);

                // The reversal is dated today, not on the credit's voucher date.
                await CancelJournalAsync(cn, transaction, "VendorCredit", id, DateTime.Today, "Reversal - Vendor Credit cancelled");

                // Removes the balance row. The check above ensured none of it had been used, and a
                // Draft simply has no row to delete.
                SqlQuery = @"DELETE FROM `TblVendorCredit` WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { SourceType = (int)VendorCreditSourceType.VendorCredit, Id = id }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, "VendorCredit", id, "Cancelled",
                    $"Vendor Credit cancelled. Reason: {reason}", userId);

                // Read after the update for the bill log. QuerySingleAsync throws when the id does
                // not exist, which rolls back the whole cancel. The return value comes from the
                // update's row count.
                SqlQuery = @"SELECT `SourceBillId`, `FullVchNo` FROM `TblVendorCreditMaster` WHERE `Id` = @Id;";
                var sourceInfo = await cn.QuerySingleAsync<(int SourceBillId, string FullVchNo)>(SqlQuery, new { Id = id }, transaction);
                await ActivityLogHelper.LogAsync(cn, transaction, "Bill", sourceInfo.SourceBillId, "VendorCreditCancelled",
                    $"Vendor Credit {sourceInfo.FullVchNo} was cancelled. Reason: {reason}", userId);

                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds one outgoing stock movement per line flagged ReturnToStock and posts them
        /// together. Quantities stay in the line's unit, with Pack passed alongside. Unflagged
        /// lines post no stock but still reach the journal in PostAccountingAsync.
        /// </summary>
        private async Task PostStockOutAsync(IDbConnection cn, IDbTransaction transaction, VendorCreditMaster model)
        {
            // Only flagged lines actually return stock. The rest are pure financial returns.
            var returnLines = model.Details.Where(l => l.ReturnToStock).ToList();
            // With no returning lines the method exits before the warehouse and preference checks,
            // so a purely financial return needs no warehouse.
            if (!returnLines.Any()) return;

            var lineViews = returnLines.ToList();
            // Runs on all returning lines before the per-line checks below.
            ValidateBatchAllocationsMatchQty(lineViews);

            if (!model.WarehouseId.HasValue || model.WarehouseId.Value <= 0)
                throw new InvalidOperationException("Return warehouse is required when any line returns stock.");

            // Reuses the preferences from validation when present, otherwise loads them; a null
            // result stops the posting.
            _preferences ??= await GetPreferencesAsync()
                ?? throw new InvalidOperationException("Invalid Preference Data!");
            var allowNegativeStock = _preferences.AllowNegativeStock;

            var requests = new List<StockMovementRequest>();

            foreach (var line in returnLines)
            {
                // The line must already carry its item object. The unit is then looked up in that
                // item's Units by UnitId, so a unit not defined for the item fails here.
                if (line.SelectedItem is null)
                    throw new InvalidOperationException($"Invalid item on line for '{line.ItemName}'.");

                var item = line.SelectedItem;
                var selectedUnit = item.Units?.FirstOrDefault(u => u.UnitId == line.UnitId)
                    ?? throw new InvalidOperationException($"Unknown unit for item '{line.ItemName}'.");

                // Batch-tracked lines must carry allocations that add up to the line's Qty.
                if (item.TrackingMethod == InventoryTrackingMethod.Batch)
                {
                    if (line.BatchAllocations is null)
                        throw new InvalidOperationException($"Invalid batch allocation for item '{line.ItemName}'.");
                    // Allocation quantities are still in the line's unit at this point. Example:
                    // Qty 5 with allocations 3 and 2 passes; 3 and 1 fails.
                    if (line.Qty != line.BatchAllocations.Sum(x => x.Qty))
                        throw new InvalidOperationException($"Batch allocation is not matching for item '{line.ItemName}'.");
                }

                // RefDtlId is the saved detail Id, which is why SaveDetailsAsync runs before this
                // method. UnitCost comes from LineBaseUnitCost using the line, its pack and the
                // document's exchange rate.
                var req = new StockMovementRequest
                {
                    ItemId = line.ItemId,
                    WarehouseId = model.WarehouseId.Value,
                    UnitId = line.UnitId,
                    Pack = selectedUnit.Pack,
                    Qty = line.Qty,
                    Flow = StockFlow.Out,
                    TranDate = model.VchDateTime,
                    RefType = "VendorCredit",
                    RefTrId = model.Id,
                    RefDtlId = line.Id,
                    TrackingMethod = item.TrackingMethod,
                    UnitCost = LineBaseUnitCost(line, selectedUnit.Pack, model.ExchangeRate)
                };

                if (item.TrackingMethod == InventoryTrackingMethod.Batch)
                {
                    if (line.BatchAllocations is null || !line.BatchAllocations.Any())
                        throw new InvalidOperationException($"Batch selection is required for '{line.ItemName}' before this return can be posted.");

                    // Only the batch number and quantity are passed on, and the quantity is
                    // multiplied by the unit's Pack. Example: 2 boxes with Pack 12 become 24.
                    req.ManualAllocations = line.BatchAllocations
                        .Select(a => new BatchAllocation
                        {
                            BatchNumber = a.BatchNumber,
                            Qty = a.Qty * selectedUnit.Pack
                        })
                        .ToList();
                }

                requests.Add(req);
            }

            // All movements go to the posting helper in one call, together with the negative-stock
            // preference.
            await StockPostingHelper.PostAsync(cn, transaction, requests, allowNegativeStock);
        }

        /// <summary>
        /// Builds the credit's journal, with all amounts scaled by the exchange rate and rounded to
        /// 4 places. It has a payable debit for the grand total, credits per account and item for
        /// the taxable amounts, credits per tax account, an optional round-off row, and a final
        /// residual absorption.
        /// </summary>
        private async Task PostAccountingAsync(IDbConnection cn, IDbTransaction transaction, VendorCreditMaster model)
        {
            // The payable account is read straight from the preference row with Id 1, not from
            // _preferences.
            SqlQuery = @"SELECT `AccIdPayable` FROM `TblPreference` WHERE `Id` = 1;";
            var payableAccId = await cn.ExecuteScalarAsync<int?>(SqlQuery, null, transaction)
                ?? throw new InvalidOperationException("Default Accounts Payable account is not configured in Preferences.");

            // model.ExchangeRate == 1 for a base-currency document;
            // for a foreign-currency vendor credit the transaction-currency amounts (Lines amounts,
            // Round Off, Tax) are scaled to base here, at the one place they meet the journal.
            decimal rate = model.ExchangeRate;

            // Each amount is multiplied by the rate and rounded separately. The rounded parts may
            // then differ slightly from the rounded debit, which is what AbsorbConversionResidual
            // is given the rows for afterwards.
            var journalRows = new List<JournalEntry>
            {
                new()
                {
                    TranDate = model.VchDateTime,
                    AccId = payableAccId,
                    DrAmount = Math.Round(model.TotalAmountWithTax * rate, 4),
                    CrAmount = 0,
                    RefType = "VendorCredit",
                    RefTrId = model.Id,
                    Narration = $"Vendor Credit {model.FullVchNo}",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ClientId = model.VendorId
                }
            };

            // Every line credits its item's Asset/Expense account and reverses its input tax,
            // balancing the Accounts Payable debit above.
            var assetExpGroups = new Dictionary<(int AccId, int ItemId), decimal>();
            var taxGroups = new Dictionary<int, decimal>();
            foreach (var line in model.Details)
            {
                // Queried once per line. Item types 2 and 3 use the asset account and every other
                // type uses the expense account. A missing item row yields TypeId 0 with null
                // accounts, and a null chosen account adds no credit.
                SqlQuery = @"SELECT `TypeId`, `AccIdAsset`, `AccIdExp` FROM `TblItem` WHERE `ItemId` = @ItemId;";
                var itemAccRow = await cn.QuerySingleOrDefaultAsync<(int TypeId, int? AccIdAsset, int? AccIdExp)>(SqlQuery, new { ItemId = line.ItemId }, transaction);
                var itemAccId = itemAccRow.TypeId == 2 || itemAccRow.TypeId == 3 ? itemAccRow.AccIdAsset : itemAccRow.AccIdExp;
                if (itemAccId.HasValue)
                {
                    var key = (itemAccId.Value, line.ItemId);
                    // Lines with the same account and item merge into one credit. Example: two
                    // lines of one item with taxable 30 and 20 at rate 1 give a single credit of
                    // 50.
                    assetExpGroups[key] = assetExpGroups.GetValueOrDefault(key) + Math.Round(line.LineTaxableAmount * rate, 4);
                }

                // Tax is reversed only when positive. The account comes from the template's
                // RecevableAccId column, and a template without one adds nothing.
                if (line.LineTaxAmount > 0)
                {
                    SqlQuery = @"SELECT `RecevableAccId` FROM `TblTaxTemplate` WHERE `Id` = @TaxId;";
                    var taxAccId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { TaxId = line.TaxId }, transaction);
                    if (taxAccId.HasValue)
                    {
                        taxGroups[taxAccId.Value] = taxGroups.GetValueOrDefault(taxAccId.Value) + Math.Round(line.LineTaxAmount * rate, 4);
                    }
                }
            }

            // The returned goods go OUT of inventory back to the vendor, so the Asset/Expense account
            // they came from is CREDITED (reducing cost) — the mirror of a Purchase.
            foreach (var ((accId, itemId), amount) in assetExpGroups)
            {
                // Each asset/expense credit carries the ItemId from its group key, so one account
                // can appear once per item.
                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = accId,
                    DrAmount = 0,
                    CrAmount = amount,
                    RefType = "VendorCredit",
                    RefTrId = model.Id,
                    Narration = $"Vendor Credit {model.FullVchNo} - Asset/Expense Reversal",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ItemId = itemId,
                    ClientId = model.VendorId
                });
            }

            // Input tax that was charged at billing is REVERSED on a return — CREDITED back.
            foreach (var (accId, amount) in taxGroups)
            {
                // One credit row per tax account, summing every line taxed to it.
                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = accId,
                    DrAmount = 0,
                    CrAmount = amount,
                    RefType = "VendorCredit",
                    RefTrId = model.Id,
                    Narration = $"Vendor Credit {model.FullVchNo} - Input Tax Reversal",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ClientId = model.VendorId
                });
            }

            // A positive round-off becomes a credit and a negative one becomes a debit of its
            // absolute value. Example: round-off −0.30 at rate 2 scales to −0.60 and posts a 0.60
            // debit.
            if (model.RoundOffAmount != 0)
            {
                // This account comes from _preferences, so a null field or a null account stops
                // posting with this message.
                var roundOffAccId = _preferences?.AccIdRoundOff
                    ?? throw new InvalidOperationException("Default Round Off account is not configured in Preferences.");
                var scaledRoundOff = Math.Round(model.RoundOffAmount * rate, 4);
                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = roundOffAccId,
                    DrAmount = scaledRoundOff < 0 ? -scaledRoundOff : 0,
                    CrAmount = scaledRoundOff > 0 ? scaledRoundOff : 0,
                    RefType = "VendorCredit",
                    RefTrId = model.Id,
                    Narration = $"Vendor Credit {model.FullVchNo} - Round Off",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ClientId = model.VendorId
                });
            }

            // The residual step gets the rate and the round-off account from _preferences, and the
            // same narration as the round-off row.
            AbsorbConversionResidual(journalRows, rate, _preferences?.AccIdRoundOff, $"Vendor Credit {model.FullVchNo} - Round Off");

            // All rows are posted in one call on the caller's transaction.
            await PostJournalEntriesAsync1(cn, transaction, journalRows, false);
        }

        /// <summary>
        /// Syncs detail rows with model.Details. Stored ids missing from the model are deleted,
        /// lines whose Id is stored for this credit are updated, and every other line is inserted
        /// and gets its new Id. LineNo is renumbered from 1 in list order.
        /// </summary>
        private async Task SaveDetailsAsync(IDbConnection cn, IDbTransaction transaction, VendorCreditMaster model)
        {
            SqlQuery = @"SELECT `Id` FROM `TblVendorCreditDetail` WHERE `VendorCreditId` = @Id;";
            var existingIds = (await cn.QueryAsync<int>(SqlQuery, new { model.Id }, transaction)).ToHashSet();
            // Lines with Id 0 or less count as new. A positive Id that is not stored under this
            // credit also falls through to the insert branch below.
            var currentIds = model.Details.Where(d => d.Id > 0).Select(d => d.Id).ToHashSet();

            var idsToDelete = existingIds.Except(currentIds).ToList();
            if (idsToDelete.Any())
            {
                // Dapper expands the list parameter in IN @Ids into one parameter per id.
                SqlQuery = @"DELETE FROM `TblVendorCreditDetail` WHERE `Id` IN @Ids;";
                await cn.ExecuteAsync(SqlQuery, new { Ids = idsToDelete }, transaction);
            }

            int lineNo = 1;
            foreach (var line in model.Details)
            {
                // Set on every line so inserted rows attach to the master, including a master
                // whose Id was only just assigned.
                line.VendorCreditId = model.Id;
                line.LineNo = lineNo++;
                if (line.Id > 0 && existingIds.Contains(line.Id))
                {
                    SqlQuery = @"
UPDATE `TblVendorCreditDetail` SET
    `LineNo` = @LineNo, `ItemId` = @ItemId, `Description` = @Description, `UnitId` = @UnitId, `TaxId` = @TaxId,
    `Qty` = @Qty, `Rate` = @Rate, `DiscRate` = @DiscRate,
    `LineAmount` = @LineAmount, `LineDiscount` = @LineDiscount, `LineAmountAfterDiscount` = @LineAmountAfterDiscount,
    `DocumentDiscountAllocated` = @DocumentDiscountAllocated, `TotalDiscount` = @TotalDiscount,
    `AmountAfterDiscount` = @AmountAfterDiscount, `LineTaxableAmount` = @LineTaxableAmount,
    `LineTaxAmount` = @LineTaxAmount, `LineAmountWithTax` = @LineAmountWithTax,
    `SourceBillDetailId` = @SourceBillDetailId, `ReturnToStock` = @ReturnToStock
WHERE `Id` = @Id;";
                    // The line object is the parameter source, so its property names must match
                    // the placeholders.
                    await cn.ExecuteAsync(SqlQuery, line, transaction);
                }
                else
                {
                    SqlQuery = @"
INSERT INTO `TblVendorCreditDetail`
(`VendorCreditId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `TaxId`, `Qty`, `Rate`, `DiscRate`,
 `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, `DocumentDiscountAllocated`, `TotalDiscount`,
 `AmountAfterDiscount`, `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`,
 `SourceBillDetailId`, `ReturnToStock`)
VALUES
(@VendorCreditId, @LineNo, @ItemId, @Description, @UnitId, @TaxId, @Qty, @Rate, @DiscRate,
 @LineAmount, @LineDiscount, @LineAmountAfterDiscount, @DocumentDiscountAllocated, @TotalDiscount,
 @AmountAfterDiscount, @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax,
 @SourceBillDetailId, @ReturnToStock);
SELECT LAST_INSERT_ID();";
                    var newLineId = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);
                    line.Id = newLineId;
                }
            }
        }

        /// <summary>
        /// Flattens the master into Dapper parameters, casting Status and DocumentDiscountType to
        /// int so they bind as integers. The insert and the update share it.
        /// </summary>
        private object BuildMasterParams(VendorCreditMaster m)
        {
            return new
            {
                m.Id,
                m.VchTypeId,
                m.VchNo,
                m.FullVchNo,
                m.VchDateTime,
                m.BranchId,
                m.WarehouseId,
                m.VendorId,
                m.SourceBillId,
                Status = (int)m.Status,
                m.Reason,
                m.Note,
                m.CustomFieldData,
                m.CurrencyId,
                m.ExchangeRate,
                m.TotalAmount,
                m.TotalLineDiscount,
                DocumentDiscountType = (int)m.DocumentDiscountType,
                m.DocumentDiscountValue,
                m.DocumentDiscountAmount,
                m.TotalDiscountAmount,
                m.TotalAmountAfterDiscount,
                m.TotalTaxableAmount,
                m.TotalTaxAmount,
                m.RoundOffAmount,
                m.TotalAmountWithTax,
                m.RemainingAmount,
                m.ProjectId,
                m.RefNumber,
                m.UserIdAdd,
                m.UserIdModify
            };
        }

        /// <summary>
        /// Edits a credit in one transaction. It refuses if any of the balance was used, re-checks
        /// quantities while excluding itself, recomputes and rewrites the master and lines, and
        /// rebuilds the stock and journal when Posted. The balance row is then reset to the new
        /// total, or created if this edit is the first posting.
        /// </summary>
        public async Task<bool> UpdateAsync(VendorCreditMaster model)
        {
            await ValidateAndOptimizeModelAsync(model);
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Read before the master update overwrites the status, so the log step can tell
                // whether a stored draft is being finalised.
                var wasDraft = await ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblVendorCreditMaster", model.Id);

                SqlQuery = @"SELECT `Amount`, `RemainingAmount` FROM `TblVendorCredit` WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
                // A Draft has no balance row, so the tuple defaults to zeros and passes. Example:
                // Amount 500 with Remaining 500 is editable; with Remaining 400 it is refused.
                var creditRow = await cn.QuerySingleOrDefaultAsync<(decimal Amount, decimal RemainingAmount)>(
                    SqlQuery,
                    new { SourceType = (int)VendorCreditSourceType.VendorCredit, Id = model.Id },
                    transaction);
                if (creditRow.Amount > 0m && creditRow.RemainingAmount < creditRow.Amount)
                    throw new InvalidOperationException($"This Vendor Credit cannot be edited because {creditRow.Amount - creditRow.RemainingAmount:N2} of its balance has already been used (adjusted or refunded). Cancel and recreate it instead.");

                // Over-credit guard: sum the other (non-void) credits' Qty per bill line and adjust
                // by this credit's own old detail to get the remaining headroom the new lines must fit in.
                foreach (var line in model.Details)
                {
                    SqlQuery = @"SELECT `Qty` FROM `TblBillDetail` WHERE `Id` = @Id;";
                    var billedQty = await cn.ExecuteScalarAsync<decimal?>(SqlQuery, new { Id = line.SourceBillDetailId }, transaction);
                    if (billedQty is null)
                        throw new InvalidOperationException("Source bill line not found.");

                    SqlQuery = @"
SELECT COALESCE(SUM(`Qty`), 0) FROM `TblVendorCreditDetail`
WHERE `SourceBillDetailId` = @Id
  AND `VendorCreditId` IN (SELECT `Id` FROM `TblVendorCreditMaster` WHERE `Status` <> @Void AND `Id` <> @SelfId);";
                    // Example: billed 10, another credit holds 4, and this credit held 5 before
                    // and now asks for 6; 4 + 6 = 10, so the edit is allowed.
                    var alreadyCredited = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { Id = line.SourceBillDetailId, Void = (int)VendorCreditStatus.Void, SelfId = model.Id }, transaction);
                    if (alreadyCredited + model.Details.Where(d => d.SourceBillDetailId == line.SourceBillDetailId).Sum(d => d.Qty) > billedQty.Value)
                        throw new InvalidOperationException($"Cannot credit more than the billed quantity for '{line.ItemName}'. Already credited (other credits): {alreadyCredited:N2}, billed: {billedQty.Value:N2}.");
                }

                // Recomputes lines and totals so the master update below stores the server-side
                // figures.
                await RecalculateAndValidateDetailsAsync(cn, transaction, model);
                ApplyRoundOff(model, _preferences);

                // The voucher type and numbers are not in this SET, so they keep their stored
                // values. RemainingAmount is reset to the new grand total.
                SqlQuery = @"
UPDATE `TblVendorCreditMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `VendorId` = @VendorId,
    `Status` = @Status, `Reason` = @Reason, `Note` = @Note, `CustomFieldData` = @CustomFieldData, `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    `TotalAmount` = @TotalAmount, `TotalLineDiscount` = @TotalLineDiscount, `DocumentDiscountType` = @DocumentDiscountType,
    `DocumentDiscountValue` = @DocumentDiscountValue, `DocumentDiscountAmount` = @DocumentDiscountAmount,
    `TotalDiscountAmount` = @TotalDiscountAmount, `TotalAmountAfterDiscount` = @TotalAmountAfterDiscount,
    `TotalTaxableAmount` = @TotalTaxableAmount, `TotalTaxAmount` = @TotalTaxAmount, `RoundOffAmount` = @RoundOffAmount, `TotalAmountWithTax` = @TotalAmountWithTax,
    `RemainingAmount` = @TotalAmountWithTax, `ProjectId` = @ProjectId, `RefNumber` = @RefNumber, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, BuildMasterParams(model), transaction);

                // Lines are saved before stock posting because stock rows reference each line's
                // Id.
                await SaveDetailsAsync(cn, transaction, model);

                await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "VendorCredit", model.Id, "changed");

                // Stock rows are deleted whatever the new status, so moving a credit back to Draft
                // also drops its stock effect. Posted credits get fresh rows just below.
                SqlQuery = @"DELETE FROM `TblStockLedger` WHERE `RefType` = 'VendorCredit' AND `RefTrId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);

                if (model.Status == VendorCreditStatus.Posted)
                {
                    await PostStockOutAsync(cn, transaction, model);
                    await PostAccountingAsync(cn, transaction, model);
                }

                // Resets the balance to the new total and marks it fully unused; the earlier check
                // refused edits where any part was used. A credit without a row matches nothing
                // here.
                SqlQuery = @"UPDATE `TblVendorCredit` SET `Amount` = @Amount, `RemainingAmount` = @Amount WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new
                {
                    Amount = model.TotalAmountWithTax,
                    SourceType = (int)VendorCreditSourceType.VendorCredit,
                    Id = model.Id
                }, transaction);

                // A credit first posted through an edit gets its balance row here. The count check
                // stops a second row being added when one already exists.
                if (model.Status == VendorCreditStatus.Posted)
                {
                    SqlQuery = @"SELECT COUNT(*) FROM `TblVendorCredit` WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
                    var creditCount = await cn.ExecuteScalarAsync<int>(SqlQuery, new { SourceType = (int)VendorCreditSourceType.VendorCredit, Id = model.Id }, transaction);
                    if (creditCount == 0)
                    {
                        SqlQuery = @"
INSERT INTO `TblVendorCredit` (`VendorId`, `SourceType`, `SourceTrId`, `Amount`, `RemainingAmount`)
VALUES (@VendorId, @SourceType, @SourceTrId, @Amount, @Amount);";
                        await cn.ExecuteAsync(SqlQuery, new
                        {
                            model.VendorId,
                            SourceType = (int)VendorCreditSourceType.VendorCredit,
                            SourceTrId = model.Id,
                            Amount = model.TotalAmountWithTax
                        }, transaction);
                    }
                }

                // When a stored draft leaves Draft status the entry is logged as a creation,
                // otherwise as a modification. Validation has already required UserIdModify for an
                // existing id.
                if (wasDraft && model.Status != VendorCreditStatus.Draft)
                    await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "VendorCredit", model.Id,
                        $"Vendor Credit {model.FullVchNo}", model.UserIdModify.GetValueOrDefault());
                else
                    await ActivityLogHelper.LogAsync(cn, transaction, "VendorCredit", model.Id, "Modified",
                        $"Vendor Credit {model.FullVchNo} was modified.", model.UserIdModify.GetValueOrDefault());
                await ActivityLogHelper.LogAsync(cn, transaction, "Bill", model.SourceBillId, "VendorCreditModified",
                    $"Vendor Credit {model.FullVchNo} was modified.", model.UserIdModify.GetValueOrDefault());

                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Shared by add and update. It checks rights, runs item-level checks against the stored
        /// version, requires a vendor, a bill and valid lines, numbers the lines, loads
        /// _preferences and computes totals. It returns true or throws.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(VendorCreditMaster model)
        {
            VendorCreditMaster? existingdata = null;
            if (model.Id > 0)
            {
                // Loaded through GetByIdAsync on its own connection, before the caller's
                // transaction begins.
                existingdata = await GetByIdAsync(model.Id);
            }

            // VendorCredit is an accounting document — no draft bypass on add.
            // Edit keeps the 24-hour own-data rule.
            if (model.Id < 1)
            {
                if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.VendorCredit, RightType.Add))
                    throw new UnauthorizedAccessException("Not authorised to create vendor credits");
            }
            else
            {
                if (model.UserIdModify is null)
                    throw new ArgumentNullException("Invalid user");

                // Modify right allows the edit. Failing that, the own-draft check is tried, and
                // failing that, the OwnData right within 24 hours of CreatedAt. Example: a user
                // without Modify but with OwnData may edit at 20 hours but is refused at 30.
                var canEdit = await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.VendorCredit, RightType.Modify);
                if (!canEdit)
                    canEdit = await CanEditOwnDraftAsync(model.UserIdModify.Value, AppActivity.VendorCredit, "TblVendorCreditMaster", model.Id);
                if (!canEdit)
                {
                    if (existingdata != null && DateTime.UtcNow - existingdata.CreatedAt <= TimeSpan.FromHours(24))
                    {
                        if (!await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.VendorCredit, RightType.OwnData))
                            throw new UnauthorizedAccessException("Not authorised to modify this vendor credit");
                    }
                    else
                    {
                        throw new UnauthorizedAccessException("Not authorised to modify this vendor credit after 24 hours. Modify right is required.");
                    }
                }
            }

            // Item-level checks receive the stored version, which is null for a new credit.
            await this.ValidateAndOptimizeItemBasedTransactionAsync(model, existingdata);

            if (model.VendorId <= 0) throw new InvalidOperationException("Vendor is required.");
            if (model.SourceBillId <= 0) throw new InvalidOperationException("Vendor Credit must be linked to a Bill.");
            if (!model.Details.Any()) throw new InvalidOperationException("At least one item line is required.");
            // Lines are numbered in list order. SaveDetailsAsync numbers them the same way again
            // when saving.
            int lineNo = 1;
            foreach (var line in model.Details)
            {
                if (line.ItemId <= 0) throw new InvalidOperationException("Each line must have an item selected.");
                if (line.Qty <= 0) throw new InvalidOperationException("Line quantity must be greater than zero.");
                if (line.SourceBillDetailId <= 0) throw new InvalidOperationException("Each line must reference a bill line.");
                line.LineNo = lineNo++;
            }

            // Reloaded on every validation, replacing any value left in the field by an earlier
            // call.
            _preferences = await GetPreferencesAsync();
            if (_preferences == null)
            {
                throw new InvalidOperationException("Fiscal preferences are not configured!, Go to settings and configure first.");
            }

            // Totals are computed here from the preferences just loaded.
            CalculateTotals(model, _preferences);

            return true;
        }

        /// <summary>
        /// Recomputes each line from its own Rate, Qty and discounts plus the tax template read on
        /// this transaction, then rolls the line figures up into the master totals.
        /// </summary>
        private async Task RecalculateAndValidateDetailsAsync(IDbConnection cn, IDbTransaction transaction, VendorCreditMaster model)
        {
            foreach (var line in model.Details)
            {
                SqlQuery = @"SELECT `Rate`, `Type` FROM `TblTaxTemplate` WHERE `Id` = @TaxId;";
                // A template that is not found gives a default tuple with Rate 0, and with Rate 0
                // every branch below yields zero tax.
                var tax = await cn.QuerySingleOrDefaultAsync<(decimal Rate, TaxType Type)>(SqlQuery, new { TaxId = line.TaxId }, transaction);

                // Example: Rate 12.5 × Qty 3 gives LineAmount 37.5, rounded to 4 places.
                line.LineAmount = Math.Round(line.Rate * line.Qty, 4);

                // The line discount is clamped to between 0 and LineAmount.
                // DocumentDiscountAllocated is used as given and is not clamped.
                if (line.LineDiscount < 0) line.LineDiscount = 0;
                if (line.LineDiscount > line.LineAmount) line.LineDiscount = line.LineAmount;
                line.LineAmountAfterDiscount = line.LineAmount - line.LineDiscount;
                line.TotalDiscount = line.LineDiscount + line.DocumentDiscountAllocated;
                line.AmountAfterDiscount = line.LineAmountAfterDiscount - line.DocumentDiscountAllocated;

                switch (tax.Type)
                {
                    case TaxType.Inclusive:
                        // Inclusive: tax is carved out of the amount. Example: 118 at 18% gives
                        // taxable 118 / 1.18 = 100.00, tax 18.00 and a total that stays 118.
                        line.LineTaxableAmount = Math.Round(line.AmountAfterDiscount / (1 + tax.Rate / 100m), 2, MidpointRounding.AwayFromZero);
                        line.LineTaxAmount = Math.Round(line.AmountAfterDiscount - line.LineTaxableAmount, 2, MidpointRounding.AwayFromZero);
                        line.LineAmountWithTax = line.AmountAfterDiscount;
                        break;
                    case TaxType.Exclusive:
                        line.LineTaxableAmount = line.AmountAfterDiscount;
                        // Exclusive: tax is added on top. Example: 100 at 18% gives tax 18.00 and
                        // a total of 118.00.
                        line.LineTaxAmount = Math.Round(line.LineTaxableAmount * (tax.Rate / 100m), 2, MidpointRounding.AwayFromZero);
                        line.LineAmountWithTax = line.LineTaxableAmount + line.LineTaxAmount;
                        break;
                    default:
                        line.LineTaxableAmount = line.AmountAfterDiscount;
                        line.LineTaxAmount = 0;
                        line.LineAmountWithTax = line.AmountAfterDiscount;
                        break;
                }
            }

            // DocumentDiscountAmount is not recomputed here; it is added to the summed line
            // discounts as it stands on the model.
            model.TotalTaxableAmount = model.Details.Sum(d => d.LineTaxableAmount);
            model.TotalTaxAmount = model.Details.Sum(d => d.LineTaxAmount);
            model.TotalAmountWithTax = model.Details.Sum(d => d.LineAmountWithTax);
            model.TotalAmount = model.Details.Sum(d => d.LineAmount);
            model.TotalLineDiscount = model.Details.Sum(d => d.LineDiscount);
            model.TotalDiscountAmount = model.TotalLineDiscount + model.DocumentDiscountAmount;
            model.TotalAmountAfterDiscount = model.Details.Sum(d => d.AmountAfterDiscount);
        }

        public async Task<IEnumerable<VendorCreditMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // Uses the intersection of the requested and accessible branches, or all accessible
            // branches when none are requested. Example: requested {1, 4} with accessible {1, 2,
            // 3} gives {1}.
            var targetBranches = filter.BranchIds != null && filter.BranchIds.Any()
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;
            // An empty branch set returns an empty list without touching the database.
            if (!targetBranches.Any()) return Enumerable.Empty<VendorCreditMaster>();

            // Each optional filter is skipped when its parameter is null. SearchText matches
            // anywhere in the voucher number or the vendor name, and results are sorted by VchNo
            // rather than by date.
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, bl.`FullVchNo` AS SourceBillFullVchNo
FROM `TblVendorCreditMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblBillMaster` bl ON m.`SourceBillId` = bl.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR v.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";

            // LIMIT is appended only when a limit is set; the Limit parameter is passed either
            // way.
            if (filter.Limit.HasValue)
                SqlQuery += " LIMIT @Limit;";
            else
                SqlQuery += ";";

            return await GetDataListAsync<VendorCreditMaster>(SqlQuery, new
            {
                BranchIds = targetBranches,
                filter.FromDate,
                filter.ToDate,
                filter.Status,
                filter.SearchText,
                filter.Limit
            });
        }
    }
}
