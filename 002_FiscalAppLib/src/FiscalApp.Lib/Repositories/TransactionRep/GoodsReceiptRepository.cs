/*
 * Saves and loads goods receipts, meaning stock received from a vendor, optionally against
 * purchase order lines, using Dapper and MySQL-dialect SQL, and keeps stock ledger rows, journal
 * entries and purchase order tracking in step with each receipt. Add and Update run permission and
 * model validation first, then do everything else inside one transaction that is rolled back on
 * any exception: PO quantity checks, the master row, a diff of the detail rows, stock and PO
 * updates when the status is Received, the journal, then the activity log.
 * ValidateAndOptimizeModelAsync leaves the loaded preferences in the `_preferences` field, and the
 * later stock posting reads them from there, so validation must run first on the same instance.
 * GetByIdAsync fetches the receipt, unit choices, batches and bill lines in one round trip of four
 * result sets.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.TransactionRep;
/// <summary>
/// Repository for goods receipt masters and their detail lines, built on the item-transaction base
/// class that supplies the connection, SqlQuery, stock posting, journal and PO helpers used below.
/// </summary>
public class GoodsReceiptRepository : ItemTransactionRepoBase, IGoodsReceiptRepository, ITransactionRepository<GoodsReceiptMaster>
{
    /// <summary>
    /// Filled by ValidateAndOptimizeModelAsync and read later by AddAsync and UpdateAsync when they
    /// post or reconcile stock, so it holds whatever the last validation on this instance loaded.
    /// </summary>
    private Preference _preferences;
    public GoodsReceiptRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo, 
        IMasterRepository<Unit> unitRepo) 
        : base(tenantContext, itemRepo, unitRepo) { }
    public async Task<IEnumerable<GoodsReceiptMaster>> GetAllAsync()
    {
        // INNER JOINs drop any receipt whose vendor, currency, branch or warehouse row is missing,
        // so this list can be shorter than the master table; newest voucher date comes first.
        SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, w.`Name` AS WarehouseName
FROM `TblGoodsReceiptMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON m.`WarehouseId` = w.`Id`
ORDER BY m.`VchDateTime` DESC;";
        return await GetDataListAsync<GoodsReceiptMaster>(SqlQuery);
    }

    /// <summary>
    /// The ClientId argument is matched against the receipt's VendorId, so it returns one vendor's
    /// receipts with the same joins and ordering as GetAllAsync.
    /// </summary>
    public async Task<IEnumerable<GoodsReceiptMaster>> GetAllByClientAsync(int ClientId)
    {
        SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, w.`Name` AS WarehouseName
FROM `TblGoodsReceiptMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON m.`WarehouseId` = w.`Id`
WHERE m.`VendorId` = @ClientId
ORDER BY m.`VchDateTime` DESC;";
        return await GetDataListAsync<GoodsReceiptMaster>(SqlQuery, new { ClientId });
    }

    public async Task<GoodsReceiptMaster?> GetByIdAsync(int id)
    {
        // Each detail line produces its own joined row, so this dictionary keeps one master per Id
        // and collects the lines onto it.
        var masterDictionary = new Dictionary<int, GoodsReceiptMaster>();
        // Maps ItemId to every unit defined for that item, filled from result set 2 so each line
        // can offer its alternative units.
        var itemUnitsMap = new Dictionary<int, List<ItemUnit>>();

        // Unlike the list queries these are LEFT JOINs, so a receipt with no lines or missing
        // lookups still comes back; currency is reached through TblTenantCurrency to pick up the
        // tenant's rate and base flag.
        const string sql = @"
-- RESULT SET 1: Master, Details, and all Lookup References
SELECT
    gm.Id, gm.VchTypeId, gm.VchNo, gm.FullVchNo, gm.VchDateTime,
    gm.BranchId, gm.WarehouseId, gm.VendorId, gm.SourcePurchaseOrderId, gm.Status,
    gm.CancelReason, gm.Note, gm.CustomFieldData, gm.CurrencyId, gm.ExchangeRate,
    gm.ProjectId, gm.RefNumber, gm.UserIdAdd, gm.UserIdModify, gm.CreatedAt, gm.UpdatedAt,
    b.Name AS BranchName, w.Name AS WarehouseName, p.Code AS ProjectCode, p.Name AS ProjectName,
    v.ClientName AS VendorName, v.ClientCode AS VendorCode, cur.Code AS CurrencyCode,

    -- 2. Client (Vendor)
    v.Id, v.ClientName, v.ClientCode,

    -- 3. TenantCurrency
    t_cur.Id, t_cur.CurrencyId, t_cur.ExchangeRate, t_cur.IsBaseCurrency, cur.Code AS CurrencyCode, cur.Name AS CurrencyName, cur.Symbol AS CurrencySymbol,

    -- 4. Project
    p.Id, p.Code, p.Name,

    -- 5. Detail (TrackingMethod columns added for batch UI support)
    gd.Id, gd.GoodsReceiptId, gd.LineNo, gd.ItemId, gd.Description,
    gd.UnitId, gd.TaxId, gd.Qty, gd.Rate, gd.DiscRate,
    gd.LineAmount, gd.LineDiscount, gd.LineAmountAfterDiscount, gd.DocumentDiscountAllocated,
    gd.TotalDiscount, gd.AmountAfterDiscount, gd.LineTaxableAmount, gd.LineTaxAmount, gd.LineAmountWithTax,
    gd.SourcePurchaseOrderDetailId, gd.ConvertedQtyToBill,
    i.ItemCode, i.ItemName, t.Name AS TaxName, um.Code AS UnitCode,

    -- 6. Item
    i.ItemId, i.ItemCode, i.ItemName, i.Description, i.TrackingMethod,
    i.DefaultExpiryDayCount, i.DefaultBestBeforeDayCount, i.DefaultAlertDayCount,

    -- 7. ItemUnit
    u.Id, u.ItemId, u.Pack, u.BaseSellPrice, u.IsBase,

    -- 8. TaxTemplate
    t.*
FROM TblGoodsReceiptMaster gm
LEFT JOIN TblBranch b ON gm.BranchId = b.Id
LEFT JOIN TblWarehouse w ON gm.WarehouseId = w.Id
LEFT JOIN TblClient v ON gm.VendorId = v.Id
LEFT JOIN TblTenantCurrency t_cur ON gm.CurrencyId = t_cur.CurrencyId
LEFT JOIN TblCurrency cur ON cur.Id = t_cur.CurrencyId
LEFT JOIN TblProject p ON gm.ProjectId = p.Id
LEFT JOIN TblGoodsReceiptDetail gd ON gm.Id = gd.GoodsReceiptId
LEFT JOIN TblItem i ON gd.ItemId = i.ItemId
LEFT JOIN TblUnits um ON gd.UnitId = um.Id
LEFT JOIN TblItemUnit u ON gd.ItemId = u.ItemId AND gd.UnitId = u.UnitId
LEFT JOIN TblTaxTemplate t ON gd.TaxId = t.Id
WHERE gm.Id = @Id
ORDER BY gd.LineNo ASC;

-- RESULT SET 2: available units for items on this GR
SELECT tu.Id, tu.ItemId, tu.UnitId, tu.Pack, tu.IsBase, tu.BaseSellPrice,
u.Code AS UnitCode, u.Name UnitName
FROM TblItemUnit tu
LEFT JOIN TblUnits u ON tu.UnitId = u.Id
WHERE tu.ItemId IN (SELECT ItemId FROM TblGoodsReceiptDetail WHERE GoodsReceiptId = @Id);

-- RESULT SET 3: batch rows this GR created (IsRootBatch = 1)
SELECT `Id`, `RefDtlId`, `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`, `Qty`
FROM `TblStockLedger`
WHERE `RefType` = 'GoodsReceipt' AND `RefTrId` = @Id AND `IsRootBatch` = 1
ORDER BY `Id` ASC;

-- RESULT SET 4: BillDetail rows sourced directly from this GR's lines — feeds GoodsReceiptDetail.Billed
SELECT
    bd.Id, bd.BillId, bd.LineNo, bd.ItemId, bd.Description,
    bd.UnitId, bd.TaxId, bd.Qty, bd.Rate, bd.DiscRate,
    bd.LineAmount, bd.LineDiscount, bd.LineAmountAfterDiscount, bd.DocumentDiscountAllocated,
    bd.TotalDiscount, bd.AmountAfterDiscount, bd.LineTaxableAmount, bd.LineTaxAmount, bd.LineAmountWithTax,
    bd.SourcePurchaseOrderDetailId, bd.SourceGoodsReceiptDetailId,
    i.ItemCode, i.ItemName
FROM `TblBillDetail` bd
INNER JOIN `TblItem` i ON bd.`ItemId` = i.`ItemId`
WHERE bd.`SourceGoodsReceiptDetailId` IN (SELECT `Id` FROM `TblGoodsReceiptDetail` WHERE `GoodsReceiptId` = @Id)
ORDER BY bd.`Id` ASC;";

        try
        {
            using var connection = DapperConnection();
            // The four result sets must be read in the order the SQL returns them, because the
            // grid reader only moves forward.
            using var multi = await connection.QueryMultipleAsync(sql, new { Id = id });

            // Each name in splitOn marks the first column of the next type in the array (v.Id for
            // Client, t_cur.Id for currency, p.Id for project, gd.Id for detail, i.ItemId for
            // item, u.Id for unit, t's first column for tax), so the SELECT column order must keep
            // matching this array.
            multi.Read<GoodsReceiptMaster>(
                new[]
                {
                    typeof(GoodsReceiptMaster), typeof(Client), typeof(TenantCurrency), typeof(Project),
                    typeof(GoodsReceiptDetail), typeof(Item), typeof(ItemUnit), typeof(TaxTemplate)
                },
                objects =>
                {
                    var row = (GoodsReceiptMaster)objects[0];
                    var vendor = (Client)objects[1];
                    var currency = (TenantCurrency)objects[2];
                    var proj = (Project)objects[3];
                    var detail = (GoodsReceiptDetail)objects[4];
                    var item = (Item)objects[5];
                    var unit = (ItemUnit)objects[6];
                    var tax = (TaxTemplate)objects[7];

                    // Only the first row for the receipt builds the master and attaches vendor,
                    // currency and project; later rows reuse that object. For a receipt with three
                    // lines, row one creates it and all three rows add a detail.
                    if (!masterDictionary.TryGetValue(row.Id, out var gr))
                    {
                        gr = row;
                        gr.Details = [];
                        gr.Vendor = vendor;
                        gr.Currency = currency;
                        gr.project = proj;
                        // StatusName is the enum member's name as text, filled here because the
                        // query reads only the numeric Status.
                        gr.StatusName = gr.Status.ToString();
                        masterDictionary.Add(gr.Id, gr);
                    }

                    // A receipt without lines still yields one row through the LEFT JOIN, with a
                    // null or zero-Id detail, which is skipped so Details stays empty.
                    if (detail is not null && detail.Id > 0)
                    {
                        detail.SelectedItem = item;
                        detail.SelectedUnit = unit;
                        detail.SelectedTax = tax;
                        gr.Details.Add(detail);
                    }
                    return gr;
                }, 
                splitOn: "Id,Id,Id,Id,ItemId,Id,Id"
            ).ToList();

            // Groups result set 2 by item; several lines using the same item share the same list
            // instance.
            foreach (var u in await multi.ReadAsync<ItemUnit>())
            {
                if (!itemUnitsMap.ContainsKey(u.ItemId)) itemUnitsMap[u.ItemId] = [];
                itemUnitsMap[u.ItemId].Add(u);
            }

            // Result set 3, the root batch rows this receipt created in the stock ledger, is
            // consumed by the base helper, keyed by detail id, before result set 4 can be read.
            var batchesByDetailId = await GetBatchAllocationsByDetailIdAsync(multi);

            // Bill lines are grouped by the receipt detail they came from, so each line gets the
            // bill rows that already billed it; rows with no source id are dropped.
            var billDetails = (await multi.ReadAsync<BillDetail>())
                .ToList()
                .Where(r => r.SourceGoodsReceiptDetailId.HasValue)
                .GroupBy(r => r.SourceGoodsReceiptDetailId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            // The WHERE on a single Id means at most one master exists; null is returned when the
            // receipt is not found.
            var master = masterDictionary.Values.FirstOrDefault();
            if (master is not null)
            {
                foreach (var line in master.Details)
                {
                    if (itemUnitsMap.TryGetValue(line.ItemId, out var availableUnits))
                        line.AvailableUnits = availableUnits;

                    if (batchesByDetailId.TryGetValue(line.Id, out var allocations))
                        line.BatchAllocations = allocations;

                    if (billDetails.TryGetValue(line.Id, out var billed))
                        line.Billed = billed;
                }
            }

            return master;
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Validation runs before the connection opens, so permission and required-field failures never
    /// start a transaction.
    /// </summary>
    public async Task<bool> AddAsync(GoodsReceiptMaster model)
    {
        await ValidateAndOptimizeModelAsync(model);

        using var cn = DapperConnection();
        // The transaction is begun by hand, so the connection is opened first if it is still
        // closed.
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            // Checked inside the transaction so the PO quantities it reads are the ones the later
            // writes build on.
            await ValidatePoQuantitiesAsync(cn, transaction, model);

            // The voucher number is assigned within the same transaction as the insert, so a
            // rollback leaves no half-used number on a saved row.
            await AssignVoucherNoAsync<GoodsReceiptMaster, GoodsReceiptDetail>(cn, transaction, model, "TblGoodsReceiptMaster", "VchNo");

            SqlQuery = @"
INSERT INTO `TblGoodsReceiptMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `VendorId`, `SourcePurchaseOrderId`,
 `Status`, `Note`, `CustomFieldData`, `CurrencyId`, `ExchangeRate`, `ProjectId`, `RefNumber`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @VendorId, @SourcePurchaseOrderId,
 @Status, @Note, @CustomFieldData, @CurrencyId, @ExchangeRate, @ProjectId, @RefNumber, @UserIdAdd);
SELECT LAST_INSERT_ID();";

            // The INSERT and SELECT LAST_INSERT_ID() run as one batch, so the scalar returned is
            // the new master Id, stored on the model for the detail and ledger writes.
            int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, BuildMasterParams(model), transaction);
            model.Id = newId;

            // Details are saved before stock is posted so every line already has its database Id
            // for the ledger rows that reference it.
            await SaveDetailsAsync(cn, transaction, model);

            // Stock only flows when the Goods Receipt is Received — a Draft is reversible.
            if (model.Status == GoodsReceiptStatus.Received)
            {
                // WarehouseId was checked to be positive during validation, so the zero fallback
                // is not reached on this path.
                await PostStockInAsync(cn, transaction, model.WarehouseId ?? 0, model.VchDateTime,
                    model.Id, "GoodsReceipt", model.Details, _preferences, modelExchangeRate: model.ExchangeRate);

                // Runs after stock is posted and only for Received receipts, so Draft receipts
                // never count against PO quantities.
                await UpdateSourcePoAndRecalculateAsync(cn, transaction, model);
            }

            // Draft holds no stock — no accounting either until it's Received.
            await PostReceiptJournalAsync(cn, transaction, model.Id);

            // TotalAmountWithTax was filled by CalculateTotals during validation.
            await ActivityLogHelper.LogAsync(cn, transaction, "GoodsReceipt", model.Id,
                "Created", $"Goods Receipt {model.FullVchNo} created for {model.TotalAmountWithTax:N2}.", model.UserIdAdd);

            transaction.Commit();            
            // Reports success from the new Id, which is positive whenever the insert returned a
            // generated key.
            return newId > 0;
        }
        catch (Exception ex)
        {
            // Any failure from the quantity check to the log undoes the master, details, stock, PO
            // and journal writes together.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Update mirrors AddAsync but has extra guards, since stock, bills or landed cost may already
    /// depend on this receipt's detail ids.
    /// </summary>
    public async Task<bool> UpdateAsync(GoodsReceiptMaster model)
    {
        // Runs before validation so a save the draft rules forbid for this stored receipt stops at
        // once.
        await EnsureDraftSaveAllowedAsync("TblGoodsReceiptMaster", model.Id, model.Status == GoodsReceiptStatus.Draft, "goods receipt");

        await ValidateAndOptimizeModelAsync(model);

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();        
        
        try
        {
            // Read before the master UPDATE below, which would otherwise overwrite the stored
            // status this check looks at.
            bool wasDraft = await ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblGoodsReceiptMaster", model.Id);

            // excludeSelfId removes what this receipt already holds on each PO line, so re-saving
            // unchanged quantities does not count them twice.
            await ValidatePoQuantitiesAsync(cn, transaction, model, excludeSelfId: model.Id);

            // Block edits once landed cost has been allocated to this receipt's stock — the stock layers and
            // allocation rows key to these detail ids; cancel + recreate is the only safe path.
            SqlQuery = @"
SELECT COUNT(*) FROM `TblLandedCostAllocationDetail` lcd
INNER JOIN `TblLandedCostAllocation` lca ON lca.`Id` = lcd.`AllocationId` AND lca.`Status` = @Open
INNER JOIN `TblBillDetail` bd ON bd.`Id` = lcd.`TargetBillDetailId`
INNER JOIN `TblGoodsReceiptDetail` gd ON gd.`Id` = bd.`SourceGoodsReceiptDetailId`
WHERE gd.`GoodsReceiptId` = @Id;";
            // Only allocations with Open status count; any match at all blocks the edit.
            if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = model.Id, Open = (int)LandedCostAllocationStatus.Open }, transaction) > 0)
                throw new InvalidOperationException("This Goods Receipt cannot be edited because landed cost has been allocated to its stock. Cancel the related Landed Cost Allocation first.");

            // A live bill line sourced from this receipt also blocks editing, for the same
            // detail-id dependency.
            await EnsureNotBilledAsync(cn, transaction, model.Id, "edited");

            // Reuses the preferences loaded by ValidateAndOptimizeModelAsync, only querying again
            // if that field is still null.
            Preference preference = _preferences ?? await GetPreferencesAsync();
            // Without the AllowNegativeStock preference the setting is treated as false, which is
            // the stricter check on moving the receipt date past later consumption.
            await ValidateStockInDateNotMovedPastConsumptionAsync(cn, transaction, "GoodsReceipt", model.Id, model.VchDateTime, preference?.AllowNegativeStock ?? false);

            SqlQuery = @"
UPDATE `TblGoodsReceiptMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `VendorId` = @VendorId,
    `SourcePurchaseOrderId` = @SourcePurchaseOrderId, `Status` = @Status, `Note` = @Note, `CustomFieldData` = @CustomFieldData,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate, `ProjectId` = @ProjectId, `RefNumber` = @RefNumber,
    `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

            // VchNo, FullVchNo and UserIdAdd are not in the SET list, so the voucher number and
            // creator stay as first saved.
            int rows = await cn.ExecuteAsync(SqlQuery, BuildMasterParams(model), transaction);

            await SaveDetailsAsync(cn, transaction, model);

            // Only Received receipts touch stock — a Draft is still editable, so no movement yet.
            if (model.Status == GoodsReceiptStatus.Received)
            {
                // Reconcile, not post, because ledger rows from an earlier save may already exist
                // and must be brought in line with the edited lines.
                await ReconcileStockInAsync(cn, transaction, model.WarehouseId, model.VchDateTime,
                    model.Id, "GoodsReceipt", model.Details, _preferences, modelExchangeRate: model.ExchangeRate);

                await UpdateSourcePoAndRecalculateAsync(cn, transaction, model);
            }

            await PostReceiptJournalAsync(cn, transaction, model.Id);

            // A stored Draft now saved with another status is logged as a creation from draft;
            // every other update is logged as a modification.
            if (wasDraft && model.Status != GoodsReceiptStatus.Draft)
                await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "GoodsReceipt", model.Id,
                    $"Goods Receipt {model.FullVchNo}", model.UserIdModify.GetValueOrDefault());
            else
                await ActivityLogHelper.LogAsync(cn, transaction, "GoodsReceipt", model.Id,
                    "Modified", $"Goods Receipt {model.FullVchNo} was modified.", model.UserIdModify.GetValueOrDefault());

            transaction.Commit();

            // True when the master UPDATE matched a row.
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    public async Task<bool> CancelAsync(int id, string reason, int userId)
    {
        // The cancel right is checked before any connection work, so an unauthorised call opens no
        // transaction.
        await EnsureCancelRightAsync(userId, AppActivity.PURCHASE_RECEIPT, "goods receipts");

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            // A batch already consumed elsewhere blocks the cancel outright — silently wiping a receipt's
            // stock layers would orphan or zero the downstream consumptions.
            var consumed = await GetBatchesConsumedElsewhereAsync(cn, transaction, "GoodsReceipt", id);
            // Any batch from this receipt already used elsewhere aborts the cancel before anything
            // is written.
            if (consumed.Any())
                throw new InvalidOperationException(
                    $"This Goods Receipt cannot be cancelled because the following batch(es) have already been used in other transactions: {string.Join(", ", consumed)}. Reverse those transactions first.");

            // A live bill on this receipt also blocks the cancel, with the same message pattern as
            // for edits.
            await EnsureNotBilledAsync(cn, transaction, id, "cancelled");

            // Capture existing details before updating.
            SqlQuery = @"SELECT `Id`, `SourcePurchaseOrderDetailId` FROM `TblGoodsReceiptDetail` WHERE `GoodsReceiptId` = @Id;";
            // The PO detail links are read now because the ledger delete and journal reversal
            // below do not keep them, and they drive the PO re-sync at the end.
            var existingDetails = (await cn.QueryAsync<(int Id, int? PoDetId)>(SqlQuery, new { Id = id }, transaction)).ToList();

            SqlQuery = @"
UPDATE `TblGoodsReceiptMaster`
SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
            // The master row is kept with Canceled status and the reason; only its stock ledger
            // rows are removed.
            int rows = await cn.ExecuteAsync(SqlQuery, new
            { Id = id, UserId = userId, Status = (int)GoodsReceiptStatus.Canceled, Reason = reason }, transaction);

            // The closing guard runs before the ledger delete, so a closed stock period throws and
            // rolls back the status change too.
            await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "GoodsReceipt", id, "changed");
            // Deletes every ledger row this receipt produced, root batches included, which removes
            // its stock from the warehouse.
            SqlQuery = @"DELETE FROM `TblStockLedger` WHERE `RefType` = 'GoodsReceipt' AND `RefTrId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);

            // Reverses the inventory and not-yet-invoiced postings of this receipt.
            await CancelJournalAsync(cn, transaction, "GoodsReceipt", id, DateTime.Today, "Reversal - Goods Receipt cancelled");

            // Restore PO Status tracking
            var affectedPoIds = new HashSet<int>();
            // Each linked PO line's converted quantity is recomputed now that this receipt is
            // canceled.
            foreach (var line in existingDetails.Where(l => l.PoDetId.HasValue))
            {
                await SyncPoLineConvertedQtyAsync(cn, transaction, line.PoDetId!.Value);
                SqlQuery = "SELECT `PurchaseOrderId` FROM `TblPurchaseOrderDetail` WHERE `Id` = @Id;";
                // A HashSet collects the parent PO ids so a PO with several affected lines is
                // recalculated and logged once.
                int poId = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = line.PoDetId }, transaction);
                affectedPoIds.Add(poId);
            }

            foreach (var poId in affectedPoIds)
            {
                await RecalculatePoStatusAsync(cn, transaction, poId, userId);
                await ActivityLogHelper.LogAsync(cn, transaction, "PurchaseOrder", poId,
                    "GoodsReceiptCancelled", "Related Goods Receipt was cancelled, adjusting received quantity.", userId);
            }

            await ActivityLogHelper.LogAsync(cn, transaction, "GoodsReceipt", id,
                "Cancelled", "Cancelled. Reason: " + reason, userId);

            transaction.Commit();
            // True when the status UPDATE matched a row.
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    // A live bill line tied to this receipt's detail blocks any edit/cancel.
    // Bill lines created directly from a PO (no source GR line) stay out of this guard.
    private async Task EnsureNotBilledAsync(IDbConnection cn, IDbTransaction? transaction, int goodsReceiptId, string action)
    {
        // GROUP_CONCAT returns NULL when no live bill line matches, so the scalar comes back null
        // and no error is raised. Canceled and Reversed bills are excluded, since they no longer
        // bill anything.
        SqlQuery = @"
SELECT GROUP_CONCAT(DISTINCT bm.`FullVchNo` SEPARATOR ', ')
FROM `TblBillDetail` bd
INNER JOIN `TblBillMaster` bm ON bm.`Id` = bd.`BillId` AND bm.`Status` NOT IN @Terminal
INNER JOIN `TblGoodsReceiptDetail` gd ON gd.`Id` = bd.`SourceGoodsReceiptDetailId`
WHERE gd.`GoodsReceiptId` = @Id;";
        // Dapper expands the Terminal array into the IN list.
        string? billed = await cn.ExecuteScalarAsync<string?>(SqlQuery, new
        {
            Id = goodsReceiptId,
            Terminal = new[] { (int)BillStatus.Canceled, (int)BillStatus.Reversed }
        }, transaction);

        // The message lists each blocking bill voucher once, joined with commas.
        if (!string.IsNullOrEmpty(billed))
            throw new InvalidOperationException($"This Goods Receipt cannot be {action} because it has been billed ({billed}). Cancel the bill(s) first.");
    }

    /// <summary>
    /// Rebuilds this receipt's journal from the stored rows, so it must run after the master and
    /// details are saved within the same transaction.
    /// </summary>
    public async Task PostReceiptJournalAsync(IDbConnection cn, IDbTransaction? transaction, int goodsReceiptId)
    {
        SqlQuery = @"SELECT `Status`, `BranchId`, `ProjectId`, `VendorId`, `FullVchNo`, `VchDateTime`, `ExchangeRate` FROM `TblGoodsReceiptMaster` WHERE `Id` = @Id;";
        var gr = await cn.QuerySingleOrDefaultAsync<(int Status, int BranchId, int? ProjectId, int VendorId, string FullVchNo, DateTime VchDateTime, decimal ExchangeRate)>(
            SqlQuery, new { Id = goodsReceiptId }, transaction);

        // Only Received, Billed and Closed receipts carry a journal; any other status clears
        // existing entries and returns, which is how Draft receipts and status changes back to
        // Draft end up with no postings.
        if (gr.Status != (int)GoodsReceiptStatus.Received
            && gr.Status != (int)GoodsReceiptStatus.Billed
            && gr.Status != (int)GoodsReceiptStatus.Closed)
        {
            await ClearJournalEntriesAsync(cn, transaction, "GoodsReceipt", goodsReceiptId, "edited");
            return;
        }

        // Ledgers are in the company's own currency — a receipt entered in another currency converts at its exchange rate.
        decimal rate = gr.ExchangeRate > 0 ? gr.ExchangeRate : 1m;

        // Inventory goods only (trading/manufacturing) — service lines never touch a stock account.
        SqlQuery = @"
SELECT gd.`ItemId`, i.`AccIdAsset`, SUM(gd.`LineTaxableAmount`) AS Amount
FROM `TblGoodsReceiptDetail` gd
INNER JOIN `TblItem` i ON i.`ItemId` = gd.`ItemId` AND i.`TypeId` IN (2, 3)
WHERE gd.`GoodsReceiptId` = @Id
GROUP BY gd.`ItemId`, i.`AccIdAsset`;";
        // Amounts are summed per item and asset account: two lines of the same item at 200 and 300
        // give one debit of 500.
        var lines = (await cn.QueryAsync<(int ItemId, int? AccIdAsset, decimal Amount)>(SqlQuery, new { Id = goodsReceiptId }, transaction)).ToList();

        var journalRows = new List<JournalEntry>();
        // Items whose taxable amount sums to zero get no journal row.
        foreach (var line in lines.Where(l => l.Amount != 0))
        {
            // A goods item without an asset account stops the save, and the caller rolls back the
            // whole receipt.
            if (!line.AccIdAsset.HasValue)
                throw new InvalidOperationException($"Item #{line.ItemId} has no inventory (asset) account.");

            // Converted to base currency and rounded to four places: an amount of 1000 at an
            // ExchangeRate of 3.75 debits 3750.0000; a zero or negative rate is treated as 1.
            journalRows.Add(new JournalEntry
            {
                TranDate = gr.VchDateTime, AccId = line.AccIdAsset.Value,
                DrAmount = Math.Round(line.Amount * rate, 4), RefType = "GoodsReceipt", RefTrId = goodsReceiptId,
                Narration = $"Goods Receipt {gr.FullVchNo} - Inventory",
                BranchId = gr.BranchId, ProjectId = gr.ProjectId, ItemId = line.ItemId, ClientId = gr.VendorId
            });
        }

        // If no line produced a debit, old entries are cleared instead of posting an empty entry.
        if (!journalRows.Any())
        {
            await ClearJournalEntriesAsync(cn, transaction, "GoodsReceipt", goodsReceiptId, "edited");
            return;
        }

        // The balancing credit goes to the "Goods Received Not Invoiced" accrual — carries a null ItemId since
        // the asset was already debited per-item above; this is the single shared control account of the entry.
        SqlQuery = "SELECT `AccIdGoodsReceivedNotInvoiced` FROM `TblPreference` WHERE `Id` = 1;";
        // Reads the accrual account from the preference row with Id 1; a missing row or NULL
        // column comes back as null.
        int? grniAccountId = await cn.ExecuteScalarAsync<int?>(SqlQuery, transaction: transaction);

        if (!grniAccountId.HasValue)
            throw new InvalidOperationException("The Goods Received Not Invoiced account is not configured in Preferences.");

        // The credit is the sum of the already rounded debits, so the entry balances exactly:
        // debits of 3750 and 1125.5 produce a credit of 4875.5.
        journalRows.Add(new JournalEntry
        {
            TranDate = gr.VchDateTime, AccId = grniAccountId.Value,
            CrAmount = journalRows.Sum(r => r.DrAmount), RefType = "GoodsReceipt", RefTrId = goodsReceiptId,
            Narration = $"Goods Receipt {gr.FullVchNo} - Not yet invoiced",
            BranchId = gr.BranchId, ProjectId = gr.ProjectId, ClientId = gr.VendorId
        });

        // recalcBalance is passed as false, so this call does not ask for balances to be
        // recalculated.
        await PostJournalEntriesAsync(cn, transaction, journalRows, recalcBalance: false);
    }

    // Finds every distinct source PO touched by this receipt's lines and fully rebuilds its tracked quantities + status.
    private async Task UpdateSourcePoAndRecalculateAsync(IDbConnection cn, IDbTransaction? transaction, GoodsReceiptMaster model)
    {
        // Collects distinct PO ids so each parent PO is recalculated and logged once, however many
        // of this receipt's lines point at it.
        var sourcePoIds = new HashSet<int>();
        foreach (var line in model.Details.Where(l => l.SourcePurchaseOrderDetailId.HasValue))
        {
            await SyncPoLineConvertedQtyAsync(cn, transaction, line.SourcePurchaseOrderDetailId!.Value);
            SqlQuery = "SELECT `PurchaseOrderId` FROM `TblPurchaseOrderDetail` WHERE `Id` = @Id;";
            // Each referenced PO line is re-synced first, then its parent PO id is looked up.
            int poId = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = line.SourcePurchaseOrderDetailId }, transaction);
            sourcePoIds.Add(poId);
        }

        foreach (var poId in sourcePoIds)
        {
            // Status is recalculated after every line of that PO has been re-synced, so it sees
            // all the new converted quantities. Both the recalculation and the log use
            // model.UserIdAdd.
            await RecalculatePoStatusAsync(cn, transaction, poId, model.UserIdAdd);
            await ActivityLogHelper.LogAsync(cn, transaction, "PurchaseOrder", poId,
                "ConvertedToGoodsReceipt", $"Goods received via {model.FullVchNo}.", model.UserIdAdd);
        }
    }

    /// <summary>
    /// Brings the stored detail rows in line with model.Details: removes lines the caller dropped,
    /// updates known ones, inserts new ones, and numbers lines by list position.
    /// </summary>
    private async Task SaveDetailsAsync(IDbConnection cn, IDbTransaction? transaction, GoodsReceiptMaster model)
    {
        SqlQuery = "SELECT `Id` FROM `TblGoodsReceiptDetail` WHERE `GoodsReceiptId` = @Id;";
        // Ids currently stored for this receipt; empty on a new receipt, so every line is
        // inserted.
        var existingIds = (await cn.QueryAsync<int>(SqlQuery, new { Id = model.Id }, transaction)).ToHashSet();
        // New lines carry Id 0 and are left out here; they cannot match anything to remove.
        var currentIds = model.Details.Where(d => d.Id > 0).Select(d => d.Id).ToHashSet();

        // Detail ids still present in the database but no longer submitted by the caller.
        var idsToRemove = existingIds.Except(currentIds).ToList();

        // Example: stored {10, 11, 12}, submitted {10, 12, 0} gives 11 to remove, 10 and 12 to
        // update, and one line to insert.
        if (idsToRemove.Any())
        {
            // The PO links of the removed lines must be read before the DELETE, since afterwards
            // the rows are gone.
            SqlQuery = "SELECT DISTINCT `SourcePurchaseOrderDetailId` FROM `TblGoodsReceiptDetail` WHERE `Id` IN @Ids AND `SourcePurchaseOrderDetailId` IS NOT NULL;";
            var removedPoDetailIds = (await cn.QueryAsync<int>(SqlQuery, new { Ids = idsToRemove }, transaction)).ToList();
            SqlQuery = @"DELETE FROM `TblGoodsReceiptDetail` WHERE `Id` IN @Ids;";
            await cn.ExecuteAsync(SqlQuery, new { Ids = idsToRemove }, transaction);
            // Each PO line that lost a receipt line gets its converted quantity and PO status
            // recomputed, attributed to the modifying user or, if none, the creator.
            foreach (var poDetailId in removedPoDetailIds)
            {
                await SyncPoLineConvertedQtyAsync(cn, transaction, poDetailId);
                await RecalculatePoStatusAsync(cn, transaction, await GetPoIdForDetailAsync(cn, transaction, poDetailId), model.UserIdModify ?? model.UserIdAdd);
            }
        }

        // LineNo is reassigned from 1 in list order, overwriting whatever the caller sent.
        int lineNo = 1;
        foreach (var line in model.Details)
        {
            line.GoodsReceiptId = model.Id;
            line.LineNo = lineNo++;

            // An Id that is not stored for this receipt is inserted as a new row rather than
            // updated.
            if (line.Id > 0 && existingIds.Contains(line.Id))
            {
                SqlQuery = @"
UPDATE `TblGoodsReceiptDetail` SET
    `LineNo` = @LineNo, `ItemId` = @ItemId, `Description` = @Description, `UnitId` = @UnitId, `TaxId` = @TaxId,
    `Qty` = @Qty, `Rate` = @Rate, `DiscRate` = @DiscRate,
    `LineAmount` = @LineAmount, `LineDiscount` = @LineDiscount, `LineAmountAfterDiscount` = @LineAmountAfterDiscount,
    `DocumentDiscountAllocated` = @DocumentDiscountAllocated, `TotalDiscount` = @TotalDiscount,
    `AmountAfterDiscount` = @AmountAfterDiscount, `LineTaxableAmount` = @LineTaxableAmount,
    `LineTaxAmount` = @LineTaxAmount, `LineAmountWithTax` = @LineAmountWithTax,
    `SourcePurchaseOrderDetailId` = @SourcePurchaseOrderDetailId, `ConvertedQtyToBill` = @ConvertedQtyToBill
WHERE `Id` = @Id;";
                // Dapper binds the line's properties by name to the @ parameters.
                await cn.ExecuteAsync(SqlQuery, line, transaction);
            }
            else
            {
                SqlQuery = @"
INSERT INTO `TblGoodsReceiptDetail`
(`GoodsReceiptId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `TaxId`, `Qty`, `Rate`, `DiscRate`,
 `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, `DocumentDiscountAllocated`, `TotalDiscount`,
 `AmountAfterDiscount`, `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`,
 `SourcePurchaseOrderDetailId`, `ConvertedQtyToBill`)
VALUES
(@GoodsReceiptId, @LineNo, @ItemId, @Description, @UnitId, @TaxId, @Qty, @Rate, @DiscRate,
 @LineAmount, @LineDiscount, @LineAmountAfterDiscount, @DocumentDiscountAllocated, @TotalDiscount,
 @AmountAfterDiscount, @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax,
 @SourcePurchaseOrderDetailId, @ConvertedQtyToBill);
SELECT LAST_INSERT_ID();";

                // The new detail Id is written back onto the line so stock posting and journal
                // lookups can reference it.
                int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);
                line.Id = newId;
            }
        }
    }

    /// <summary>
    /// One parameter object serves both the INSERT and the UPDATE, with Status sent as its integer
    /// value.
    /// </summary>
    private object BuildMasterParams(GoodsReceiptMaster m) => new
    {
        m.Id,
        m.VchTypeId,
        m.VchNo,
        m.FullVchNo,
        m.VchDateTime,
        m.BranchId,
        m.WarehouseId,
        m.VendorId,
        m.SourcePurchaseOrderId,
        Status = (int)m.Status,
        m.Note,
        m.CustomFieldData,
        m.CurrencyId,
        m.ExchangeRate,
        m.ProjectId,
        m.RefNumber,
        m.UserIdAdd,
        m.UserIdModify
    };

    /// <summary>
    /// Checks rights and required fields, numbers the lines, loads preferences into `_preferences`
    /// and computes totals; it returns true or throws.
    /// </summary>
    public async Task<bool> ValidateAndOptimizeModelAsync(GoodsReceiptMaster model)
    {
        GoodsReceiptMaster? existingdata = null;
        // The stored receipt is loaded in full, lines included, for the 24-hour check and for the
        // base item validation.
        if (model.Id > 0)
        {
            existingdata = await GetByIdAsync(model.Id);
        }

        // A new receipt needs only the adding right of UserIdAdd.
        if (model.Id < 1) // Create
        {
            var createRights = await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.PURCHASE_RECEIPT, RightType.AddingRight);
            if (!createRights)
            {
                throw new UnauthorizedAccessException("Not authorised to create goods receipts");
            }
        }
        else // Modify
        {
            // An edit must name the modifying user; without one it is rejected before any rights
            // lookup.
            if (model.UserIdModify == null)
            {
                throw new ArgumentNullException("Invalid user");
            }

            // Either the right to modify any receipt or permission to edit one's own draft is
            // enough.
            var modifyRights = await IsUserAuthorizeAsync(model.UserIdModify.Value,
                AppActivity.PURCHASE_RECEIPT, RightType.ModifyAnyRight)
                || await CanEditOwnDraftAsync(model.UserIdModify.Value, AppActivity.PURCHASE_RECEIPT, "TblGoodsReceiptMaster", model.Id);

            if (modifyRights == false)
            {
                // Without those, the one-day right applies only while the stored receipt is at
                // most 24 hours old, measured against UtcNow: created 10 hours ago passes with
                // ModifyOneDay, created 30 hours ago is refused.
                if (existingdata != null && DateTime.UtcNow - existingdata.CreatedAt <= TimeSpan.FromHours(24))
                {
                    var modifyRights24Hours = await IsUserAuthorizeAsync(model.UserIdModify.Value,
                        AppActivity.PURCHASE_RECEIPT, RightType.ModifyOneDay);

                    if (!modifyRights24Hours)
                    {
                        throw new UnauthorizedAccessException("Not authorised to modify this goods receipt");
                    }
                }
                else
                {
                    throw new UnauthorizedAccessException("Not authorised to modify this goods receipt after 24 hours. Modify right is required.");
                }
            }
        }

        // The shared item-transaction checks run first, then the receipt-specific rules below.
        await ValidateAndOptimizeItemBasedTransactionAsync<GoodsReceiptMaster, GoodsReceiptDetail>(model, existingdata);

        // Vendor, a positive warehouse and at least one line are required, in that order; the
        // first failure throws.
        if (model.VendorId <= 0) { throw new InvalidOperationException("Vendor is required."); }
        if (model.WarehouseId == null || model.WarehouseId <= 0) { throw new InvalidOperationException("Warehouse is required."); }
        if (!model.Details.Any()) { throw new InvalidOperationException("At least one item line is required."); }

        // Every line needs an item and a positive quantity, and is numbered from 1 in list order.
        int lineNo = 1;
        foreach (var line in model.Details)
        {
            if (line.ItemId <= 0) { throw new InvalidOperationException("Each line must have an item selected."); }
            if (line.Qty <= 0) { throw new InvalidOperationException("Line quantity must be greater than zero."); }

            line.LineNo = lineNo++;
        }

        // Preferences are required; the instance is kept in `_preferences` for the stock posting
        // that follows in Add and Update.
        _preferences = await GetPreferencesAsync()
            ?? throw new InvalidOperationException("Fiscal preferences are not configured!, Go to settings and configure first.");

        // Totals are computed with those preferences after the line checks, so amounts are derived
        // only from valid lines.
        CalculateTotals(model, _preferences);

        return true;
    }

    // Per PO line: sums the quantities already committed to goods receipts and direct bills
    // (the ConvertedQtyToGR/ConvertedQtyToDirectBill cached columns), excludes what this receipt already
    // holds when editing, and adds this model's own qty for the line.
    private async Task ValidatePoQuantitiesAsync(IDbConnection cn, IDbTransaction? transaction, GoodsReceiptMaster model, int? excludeSelfId = null)
    {
        // Runs once per PO-linked line; lines sharing a PO line repeat the same check, and each
        // check counts all of them.
        foreach (var line in model.Details.Where(l => l.SourcePurchaseOrderDetailId.HasValue))
        {
            SqlQuery = "SELECT `Qty`, `ConvertedQtyToGR`, `ConvertedQtyToDirectBill` FROM `TblPurchaseOrderDetail` WHERE `Id` = @Id;";
            // With no matching row the tuple comes back all zeros, which the next check treats as
            // not found.
            var poLine = await cn.QuerySingleOrDefaultAsync<(decimal Qty, decimal ConvertedQtyToGR, decimal ConvertedQtyToDirectBill)>(
                SqlQuery, new { Id = line.SourcePurchaseOrderDetailId }, transaction);

            if (poLine.Qty == 0 && poLine.ConvertedQtyToGR == 0 && poLine.ConvertedQtyToDirectBill == 0)
                throw new InvalidOperationException($"Source PO line {line.SourcePurchaseOrderDetailId} not found.");

            // Pooled commitment is what goods receipts and direct bills have together already
            // taken from the PO line.
            decimal pooledCommitted = poLine.ConvertedQtyToGR + poLine.ConvertedQtyToDirectBill;

            // On an edit, this receipt's stored quantity for the PO line is taken out of the pool,
            // since the model's quantities replace it.
            if (excludeSelfId.HasValue)
            {
                SqlQuery = @"
SELECT COALESCE(SUM(gd.`Qty`), 0)
FROM `TblGoodsReceiptDetail` gd
WHERE gd.`SourcePurchaseOrderDetailId` = @PoDetailId AND gd.`GoodsReceiptId` = @SelfId;";
                decimal alreadyOwnedBySelf = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { PoDetailId = line.SourcePurchaseOrderDetailId, SelfId = excludeSelfId }, transaction);
                pooledCommitted -= alreadyOwnedBySelf;
            }

            // Example: PO Qty 100, ConvertedQtyToGR 60 of which 20 is this receipt's,
            // ConvertedQtyToDirectBill 10, gives a pool of 50; two model lines of 30 and 25 total
            // 55, and 105 exceeds 100, so it throws.
            if (pooledCommitted + model.Details.Where(d => d.SourcePurchaseOrderDetailId == line.SourcePurchaseOrderDetailId).Sum(d => d.Qty) > poLine.Qty)
            {
                // Available is the PO quantity minus the pool, 50 in that example.
                decimal available = poLine.Qty - pooledCommitted;
                throw new InvalidOperationException(
                    $"Cannot receive {line.Qty:N2} of '{line.ItemName}' — only {available:N2} remaining on the source Purchase Order line (already committed to {(poLine.ConvertedQtyToGR > 0 && poLine.ConvertedQtyToDirectBill > 0 ? "Goods Receipt(s) and Bill(s)" : poLine.ConvertedQtyToGR > 0 ? "Goods Receipt(s)" : "Bill(s)")}).");
            }
        }
    }

    /// <summary>
    /// Lists receipts within the user's accessible branches, with optional date, status, text and
    /// row limit filters.
    /// </summary>
    public async Task<IEnumerable<GoodsReceiptMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
    {
        // Requested branches are cut down to the accessible ones, and no request means all
        // accessible: requested {1, 4} with access to {1, 2, 3} leaves {1}.
        var effectiveBranchIds = filter.BranchIds?.Any() == true
           ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
           : accessibleBranchIds;

        // No branch left means no query at all and an empty result.
        if (!effectiveBranchIds.Any()) return [];

        // Each optional filter is skipped when its parameter is null; the text search matches
        // either the voucher number or the vendor name anywhere in the value. Rows are ordered by
        // VchNo, not by date.
        SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, w.`Name` AS WarehouseName
FROM `TblGoodsReceiptMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON m.`WarehouseId` = w.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR v.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";

        // LIMIT is appended only when a limit was given; otherwise the statement just gets its
        // terminating semicolon.
        if (filter.Limit != null)
        {
            SqlQuery += " LIMIT @Limit;";
        }
        else
        {
            SqlQuery += ";";
        }

        return await GetDataListAsync<GoodsReceiptMaster>(SqlQuery!, new { BranchIds = effectiveBranchIds, filter.FromDate, filter.ToDate, filter.Status, filter.SearchText, filter.Limit });
    }
}
