/*
 * Stores and posts vendor bills in MySQL through Dapper: it lists bills, loads one bill with its
 * lines, units, root batches and vendor-credit returns, and saves, edits or cancels a bill, each
 * inside one transaction per call. A save first validates the bill and computes its totals. It
 * then writes the header and lines, and for an approved bill it posts stock-in for lines not taken
 * from a goods receipt, builds the journal, and resyncs the converted quantities and statuses of
 * the source purchase order and goods receipt lines. Goods-receipt-backed lines clear the
 * goods-received-not-invoiced account at receipt value and split any price difference between
 * stock on hand and stock already used, moving the receipt's stock-in unit cost; edits, reposts
 * and cancels undo that split before redoing or dropping it. Preferences loaded during validation
 * are kept on the instance and read by the posting steps, so validation must run before posting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.UiModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Models.TransModels.FinancialModels;
using MySqlConnector;
using FiscalApp.Lib.Repositories.AssetRepo;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Repository for bill headers and lines; the shared connection, voucher numbering, stock and
    /// journal helpers come from ItemTransactionRepoBase, and each method assigns the inherited
    /// SqlQuery just before using it.
    /// </summary>
    public class BillRepository : ItemTransactionRepoBase, IBillRepository, ITransactionRepository<BillMaster>
    {
        /// <summary>
        /// Used to refuse edits and cancels of a bill that feeds or receives a landed cost
        /// allocation.
        /// </summary>
        private readonly ILandedCostRepository _landedCostRepo;
        /// <summary>
        /// Applies corrected asset costs when an edit runs in a retrospective or prospective asset
        /// correction mode.
        /// </summary>
        private readonly IAssetAdjustmentRepository _assetAdjustments;
        /// <summary>
        /// Filled by ValidateAndOptimizeModelAsync (or lazily by RepostAccountingAsync) and read
        /// later by PostAccountingAsync and the stock posting calls; it is instance state, so a
        /// posting call on an instance that never ran validation throws in PostAccountingAsync.
        /// </summary>
        private Preference _preferences;
        public BillRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo,
         IMasterRepository<Unit> unitRepo, ILandedCostRepository landedCostRepo,
         IAssetAdjustmentRepository assetAdjustments)
            : base(tenantContext, itemRepo, unitRepo)
        {
            _landedCostRepo = landedCostRepo;
            _assetAdjustments = assetAdjustments;
        }

        /// <summary>
        /// Lists every bill of one vendor, newest voucher date first; the inner joins drop any bill
        /// whose vendor, currency or branch row is missing.
        /// </summary>
        public async Task<IEnumerable<BillMaster>> GetAllByClientAsync(int ClientId)
        {
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblBillMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.VendorId=@ClientId
ORDER BY m.`VchDateTime` DESC;";
            // The anonymous object's ClientId property binds to @ClientId in the WHERE clause.
            return await GetDataListAsync<BillMaster>(SqlQuery, new { ClientId });
        }

        /// <summary>
        /// Same projection as GetAllByClientAsync without the vendor filter and with no branch
        /// restriction, so every bill in the tenant's database is returned.
        /// </summary>
        public async Task<IEnumerable<BillMaster>> GetAllAsync()
        {
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblBillMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<BillMaster>(SqlQuery, null);
        }

        /// <summary>
        /// Builds the bill list screen: restricts to branches the caller may see, then applies each
        /// optional filter only when its value is not null.
        /// </summary>
        public async Task<IEnumerable<BillMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // A requested branch list is narrowed to the accessible ones; an empty or null request
            // means all accessible branches. Example: requested [1, 2, 5] with accessible [1, 2,
            // 3] gives [1, 2].
            var branchIds = (filter.BranchIds != null && filter.BranchIds.Any())
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;

            // Requested branches with no overlap (say [5] against [1, 2, 3]) leave nothing to
            // show, and an empty IN list would not be valid SQL, so the query is skipped.
            if (!branchIds.Any()) return Enumerable.Empty<BillMaster>();

            // Each optional condition reads "@X IS NULL OR ...", so a null filter value turns that
            // condition into true; the search text matches anywhere in the full voucher number or
            // the vendor name.
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblBillMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR v.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";

            // LIMIT is appended only when a limit is set, so an unset limit returns every matching
            // row ordered by voucher number descending.
            if (filter.Limit.HasValue)
            {
                SqlQuery += " LIMIT @Limit;";
            }
            else
            {
                SqlQuery += ";";
            }

            // Dapper expands the BranchIds list into the IN clause; Limit is passed even when
            // unused by the text.
            return await GetDataListAsync<BillMaster>(SqlQuery, new
            {
                BranchIds = branchIds,
                filter.FromDate,
                filter.ToDate,
                filter.Status,
                filter.SearchText,
                filter.Limit
            });
        }

        /// <summary>
        /// Loads one bill as a complete edit model from four result sets read in order from a
        /// single round trip: header and lines, all units of the bill's items, the root batches
        /// this bill posted, and vendor credit lines returned against its lines. Returns null when
        /// no bill has the id.
        /// </summary>
        public async Task<BillMaster> GetByIdAsync(int id)
        {
            // Keyed by master id so the many joined rows (one per line) collapse into a single
            // BillMaster; with WHERE bm.Id = @Id it holds at most one entry.
            var masterDictionary = new Dictionary<int, BillMaster>();
            // Groups the second result set by item so each line gets every unit of its item, not
            // just the unit it was billed in.
            var itemUnitsMap = new Dictionary<int, List<ItemUnit>>();

            // Column order in the first SELECT is load-bearing: each block starts with the column
            // named in splitOn (Id, or ItemId for the item block), and the extra name columns at
            // the end of the master and detail blocks map onto those models rather than the next
            // one.
            string sql = @"
SELECT
    -- 1. Master
    bm.Id, bm.VchTypeId, bm.VchNo, bm.FullVchNo, bm.VchDateTime,
    bm.BranchId, bm.WarehouseId, bm.VendorId, bm.SourcePurchaseOrderId, bm.SourceGoodsReceiptId,
    bm.Status, bm.PaymentStatus, bm.CancelReason, bm.Note, bm.CustomFieldData,
    bm.CurrencyId, bm.ExchangeRate, bm.PayTermId, bm.DueDate,
    bm.TotalAmount, bm.TotalLineDiscount, bm.DocumentDiscountType, bm.DocumentDiscountValue, bm.DocumentDiscountAmount,
    bm.TotalDiscountAmount, bm.TotalAmountAfterDiscount, bm.TotalTaxableAmount, bm.TotalTaxAmount,
    bm.RoundOffAmount, bm.TotalAmountWithTax, bm.ProjectId, bm.RefNumber,
    bm.UserIdAdd, bm.UserIdModify, bm.CreatedAt, bm.UpdatedAt,
    b.Name AS BranchName, w.Name AS WarehouseName, p.Code AS ProjectCode, p.Name AS ProjectName,
    v.ClientName AS VendorName, v.ClientCode AS VendorCode, cur.Code AS CurrencyCode,

    -- 2. Client (Vendor)
    v.Id, v.ClientName, v.ClientCode,

    -- 3. TenantCurrency
    t_cur.Id, t_cur.CurrencyId, t_cur.ExchangeRate, t_cur.IsBaseCurrency, cur.Code AS CurrencyCode, cur.Name AS CurrencyName, cur.Symbol AS CurrencySymbol,

    -- 4. Project
    p.Id, p.Code, p.Name,

    -- 5. Detail (TrackingMethod columns added for batch UI support)
    bd.Id, bd.BillId, bd.LineNo, bd.ItemId, bd.Description,
    bd.UnitId, bd.TaxId, bd.Qty, bd.Rate, bd.DiscRate,
    bd.LineAmount, bd.LineDiscount, bd.LineAmountAfterDiscount, bd.DocumentDiscountAllocated,
    bd.TotalDiscount, bd.AmountAfterDiscount, bd.LineTaxableAmount, bd.LineTaxAmount, bd.LineAmountWithTax,
    bd.SourcePurchaseOrderDetailId, bd.SourceGoodsReceiptDetailId,
    i.ItemCode, i.ItemName, t.Name AS TaxName, um.Code UnitCode,

    -- 6. Item
    i.ItemId, i.ItemCode, i.ItemName, i.Description, i.TrackingMethod,
    i.DefaultExpiryDayCount, i.DefaultBestBeforeDayCount, i.DefaultAlertDayCount,i.TypeId,

    -- 7. ItemUnit
    u.Id, u.ItemId, u.Pack, u.BaseSellPrice, u.IsBase,

    -- 8. TaxTemplate
    t.*
FROM TblBillMaster bm
LEFT JOIN TblBranch b ON bm.BranchId = b.Id
LEFT JOIN TblWarehouse w ON bm.WarehouseId = w.Id
LEFT JOIN TblClient v ON bm.VendorId = v.Id
LEFT JOIN TblTenantCurrency t_cur ON bm.CurrencyId = t_cur.CurrencyId
LEFT JOIN TblCurrency cur ON cur.Id = t_cur.CurrencyId
LEFT JOIN TblProject p ON bm.ProjectId = p.Id
LEFT JOIN TblBillDetail bd ON bm.Id = bd.BillId
LEFT JOIN TblItem i ON bd.ItemId = i.ItemId
LEFT JOIN TblUnits um ON bd.UnitId = um.Id
LEFT JOIN TblItemUnit u ON bd.ItemId = u.ItemId AND bd.UnitId = u.UnitId
LEFT JOIN TblTaxTemplate t ON bd.TaxId = t.Id
WHERE bm.Id = @Id
ORDER BY bd.LineNo ASC;

-- RESULT SET 2: available units for items on this bill
SELECT tu.Id, tu.ItemId, tu.UnitId, tu.Pack, tu.IsBase, tu.BaseSellPrice,
u.Code AS UnitCode, u.Name UnitName
FROM TblItemUnit tu
LEFT JOIN TblUnits u ON tu.UnitId = u.Id
WHERE tu.ItemId IN (SELECT ItemId FROM TblBillDetail WHERE BillId = @Id);

-- RESULT SET 3: batch rows this Bill created (IsRootBatch = 1, i.e. stock-in it posted directly)
SELECT `Id`, `RefDtlId`, `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`, `Qty`
FROM `TblStockLedger`
WHERE `RefType` = 'Bill' AND `RefTrId` = @Id AND `IsRootBatch` = 1
ORDER BY `Id` ASC;

-- RESULT SET 4: every non-Void VendorCreditDetail row created against this Bill's lines —
-- used to populate BillDetail.ReturnedDetails so the UI can compute 'already returned'
-- per batch, per vendor credit, without a separate round-trip.
SELECT
    vcd.`Id`, vcd.`VendorCreditId`, vcd.`LineNo`, vcd.`ItemId`, vcd.`Description`,
    vcd.`UnitId`, vcd.`TaxId`, vcd.`Qty`, vcd.`Rate`, vcd.`DiscRate`,
    vcd.`LineAmount`, vcd.`LineDiscount`, vcd.`LineAmountAfterDiscount`, vcd.`DocumentDiscountAllocated`,
    vcd.`TotalDiscount`, vcd.`AmountAfterDiscount`, vcd.`LineTaxableAmount`, vcd.`LineTaxAmount`, vcd.`LineAmountWithTax`,
    vcd.`SourceBillDetailId`, vcd.`ReturnToStock`,
    vcm.`Status` AS VendorCreditStatus, vcm.`FullVchNo` AS VendorCreditFullVchNo
FROM `TblVendorCreditDetail` vcd
INNER JOIN `TblVendorCreditMaster` vcm ON vcd.`VendorCreditId` = vcm.`Id`
WHERE vcd.`SourceBillDetailId` IN (SELECT `Id` FROM `TblBillDetail` WHERE `BillId` = @Id)
  AND vcm.`Status` <> @VoidStatus
ORDER BY vcd.`Id` ASC;";

            // Any failure is rethrown with the same message and the original as inner exception.
            try
            {
                // We need IDbConnection to use QueryMultipleAsync with a GridReader
                using (IDbConnection connection = DapperConnection())
                {
                    // VoidStatus 5 is the vendor credit status excluded from result set 4; the
                    // GridReader must then be read in the same order as the SELECT statements.
                    using (var multi = await connection.QueryMultipleAsync(sql, new { Id = id, VoidStatus = 5 }))
                    {
                        // 1. Read Master, Client, Currency, Project, Detail, Item, ItemUnit, and TaxTemplate
                        // Each row is split at the split markers; the dictionary groups the rows per master
                        var types = new[]
                        {
                            typeof(BillMaster), typeof(Client), typeof(TenantCurrency), typeof(Project),
                            typeof(BillDetail), typeof(Item), typeof(ItemUnit), typeof(TaxTemplate)
                        };
                        // Dapper splits each flat row into eight objects and hands them to this
                        // callback; every row returns the same grouped master, so the list holds
                        // the master once per joined row.
                        var list = multi.Read<BillMaster>(types,
                            objects =>
                            {
                                var master = (BillMaster)objects[0];
                                var client = (Client)objects[1];
                                var currency = (TenantCurrency)objects[2];
                                var project = (Project)objects[3];
                                var detail = (BillDetail)objects[4];
                                var item = (Item)objects[5];
                                var unit = (ItemUnit)objects[6];
                                var tax = (TaxTemplate)objects[7];

                                // The header, vendor, currency and project repeat on every line
                                // row, so they are taken only from the first row seen.
                                if (!masterDictionary.TryGetValue(master.Id, out var billEntry))
                                {
                                    // First time encountering this Bill master
                                    billEntry = master;
                                    // Details starts empty so a bill with no lines still comes
                                    // back with an empty list rather than null.
                                    billEntry.Details = new List<BillDetail>();

                                    // Assign the nested models
                                    billEntry.Vendor = client;
                                    billEntry.Currency = currency;
                                    billEntry.project = project;
                                    // StatusName is the enum member's name, not a translated
                                    // label.
                                    billEntry.StatusName = billEntry.Status.ToString();

                                    // Later rows for the same bill find this entry and only append
                                    // their detail.
                                    masterDictionary.Add(billEntry.Id, billEntry);
                                }

                                // Process associated detail row
                                if (detail != null && detail.Id > 0)
                                {
                                    // The LEFT JOIN yields a row with an empty detail block for a
                                    // bill without lines; the Id > 0 check keeps that from
                                    // becoming a blank line.
                                    detail.SelectedItem = item;
                                    detail.SelectedUnit = unit;
                                    detail.SelectedTax = tax;

                                    billEntry.Details.Add(detail);
                                }

                                // Returning the shared entry means the list built from all rows
                                // repeats the same object, which is why the result below is taken
                                // from the dictionary instead.
                                return billEntry;
                            },
                            splitOn: "Id,Id,Id,Id,ItemId,Id,Id" // EXACTLY 7 split markers for 8 sequential blocks
                        ).ToList();

                        // 2. Read ALL units for these items (second result set)
                        var allUnits = (await multi.ReadAsync<ItemUnit>()).ToList();
                        // Example: units (item 7, box) and (item 7, piece) both land in the list
                        // for key 7.
                        foreach (var unit in allUnits)
                        {
                            if (!itemUnitsMap.ContainsKey(unit.ItemId))
                                itemUnitsMap[unit.ItemId] = new List<ItemUnit>();

                            itemUnitsMap[unit.ItemId].Add(unit);
                        }

                        // Consumes result set 3 (the root batch rows) and must run before the
                        // vendor credit read, since the GridReader only moves forward.
                        var batchesByDetailId = await GetBatchAllocationsByDetailIdAsync(multi);

                        // Key the vendor credit lines returned against this Bill's lines
                        // by their source Bill line, so the assignment loop below can look
                        // them up directly.
                        var returnedByBillLineId = (await multi.ReadAsync<VendorCreditDetail>()).ToList()
                            .Where(r => r.SourceBillDetailId > 0)
                            .GroupBy(r => r.SourceBillDetailId)
                            .ToDictionary(g => g.Key, g => g.ToList());

                        // Return single combined model
                        var result = masterDictionary.Values.FirstOrDefault();
                        // Null only when no bill row matched the id.
                        if (result != null)
                        {
                            // Attach units, batches and returned credit lines per line; a line
                            // with none of them keeps whatever default its model sets.
                            foreach (var detail in result.Details)
                            {
                                // Keyed by ItemId, so two lines of the same item share one unit
                                // list instance.
                                if (itemUnitsMap.TryGetValue(detail.ItemId, out var units))
                                    detail.AvailableUnits = units;
                                // Batch rows are keyed by RefDtlId, the bill line that posted
                                // them.
                                if (batchesByDetailId.TryGetValue(detail.Id, out var lineBatches))
                                    detail.BatchAllocations = lineBatches;
                                // Only lines returned against by a non-void vendor credit get
                                // entries; lines without a positive source id were dropped when
                                // building the dictionary.
                                if (returnedByBillLineId.TryGetValue(detail.Id, out var returned))
                                    detail.ReturnedDetails = returned;
                            }
                        }

                        // The using blocks dispose the reader and connection after this return.
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Wrapping keeps the message at the top level while preserving the original
                // exception and its stack as inner exception.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates a bill: validation and totals run outside the transaction, then numbering,
        /// header, lines, posting, payment status, asset drafts and the activity log all commit or
        /// roll back together. Returns true when a positive id was generated.
        /// </summary>
        public async Task<bool> AddAsync(BillMaster model)
        {
            // Checks rights, vendor, lines, pay term and warehouse, renumbers lines, loads
            // _preferences and computes totals; posting below depends on _preferences being set
            // here.
            await ValidateAndOptimizeModelAsync(model);
            // Round-off is applied after totals so RoundOffAmount and TotalAmountWithTax are final
            // before they are stored and posted.
            ApplyRoundOff(model, _preferences);

            // The connection is opened by hand because a transaction is begun on it directly; the
            // finally block disposes both.
            IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            var transaction = cn.BeginTransaction();
            try
            {
               
                // Checked before any row is written, so a refusal leaves nothing to roll back.
                if (await _landedCostRepo.IsBillUsedAsLandedCostSourceAsync(cn, transaction, model.Id))
                    throw new InvalidOperationException("This Bill cannot be edited because it has already been used as a landed cost source. Cancel the related Landed Cost Allocation first.");

                // Both quantity checks read the source lines inside this transaction; a new bill
                // has no saved lines of its own to exclude.
                await ValidatePoQuantitiesAsync(cn, transaction, model);
                await ValidateGrQuantitiesAsync(cn, transaction, model, excludeSelfId: null);

                // The voucher number is taken inside the transaction so the number and the header
                // insert commit together.
                await AssignVoucherNoAsync(cn, transaction, model, "TblBillMaster", "VchNo");
                // Save master
                SqlQuery = @"
INSERT INTO `TblBillMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `VendorId`,
 `SourcePurchaseOrderId`, `SourceGoodsReceiptId`, `Status`, `PaymentStatus`, `Note`, `CustomFieldData`,
 `CurrencyId`, `ExchangeRate`, `PayTermId`, `DueDate`,
 `TotalAmount`, `TotalLineDiscount`, `DocumentDiscountType`, `DocumentDiscountValue`, `DocumentDiscountAmount`,
 `TotalDiscountAmount`, `TotalAmountAfterDiscount`, `TotalTaxableAmount`, `TotalTaxAmount`, `RoundOffAmount`, `TotalAmountWithTax`,
 `ProjectId`, `RefNumber`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @VendorId,
 @SourcePurchaseOrderId, @SourceGoodsReceiptId, @Status, @PaymentStatus, @Note, @CustomFieldData,
 @CurrencyId, @ExchangeRate, @PayTermId, @DueDate,
 @TotalAmount, @TotalLineDiscount, @DocumentDiscountType, @DocumentDiscountValue, @DocumentDiscountAmount,
 @TotalDiscountAmount, @TotalAmountAfterDiscount, @TotalTaxableAmount, @TotalTaxAmount, @RoundOffAmount, @TotalAmountWithTax,
 @ProjectId, @RefNumber, @UserIdAdd);
SELECT LAST_INSERT_ID();";

                // The INSERT and SELECT LAST_INSERT_ID() run in one command on the same
                // connection, so the scalar is this insert's id.
                int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, BuildMasterParams(model), transaction);
                // The new id must be on the model before lines are saved, since SaveDetailsAsync
                // copies it into each line's BillId.
                model.Id = newId;

                // Save detail lines
                await SaveDetailsAsync(cn, transaction, model);

                // Status-aware posting
                if (model.Status == BillStatus.Approved)
                {
                    // Only lines NOT sourced from a GR go through here.
                    var directLines = model.Details
                        .Where(d => d.SourceGoodsReceiptDetailId == null)
                        .ToList();

                    // A bill whose lines all come from goods receipts posts no stock here.
                    if (directLines.Any())
                    {
                        // Stock rows are written against RefType "Bill" and this bill's id, which
                        // is what later edits and cancels delete by.
                        await PostStockInAsync(cn, transaction,
                       model.WarehouseId,
                       model.VchDateTime,
                       model.Id,
                       "Bill",
                       directLines,
                       _preferences,
                       model.ExchangeRate);
                    }

                    // Runs after stock-in because PostAccountingAsync reads stock ledger balances
                    // when splitting price variance on receipt-backed lines.
                    await PostAccountingAsync(cn, transaction, model);

                    // Update source PO/GR converted qty fields and recalculate statuses
                    await UpdateSourceDocumentsAndRecalculateAsync(cn, transaction, model);
                }
                // Draft: no stock, no accounting, no source doc updates yet

                // Header payment status = what has actually been paid toward this bill ('Paid'/'Partially Paid'/'Unpaid'),
                // not the bill's own lifecycle status (which is 'Approved' or 'Draft') — never fold the two together.
                await PaymentStatusHelper.RefreshBillAsync(cn, transaction, model.Id);

                // The last argument is false on create; UpdateAsync passes whether an asset cost
                // edit is in progress.
                await FixedAssetBillSync.SyncDraftsAsync(cn, transaction, model.Id, model.UserIdAdd, false);
                // The N2 format renders the total with two decimals and group separators of the
                // current culture.
                await ActivityLogHelper.LogAsync(cn, transaction, "Bill", model.Id, "Created", $"Bill {model.FullVchNo} created for {model.TotalAmountWithTax:N2}.", model.UserIdAdd);

                // Commit comes last so any failure above, including the activity log, rolls back
                // the whole bill.
                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                // Rolled back before rethrowing; the rethrown exception keeps the original as
                // inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                // Runs on success and failure alike, releasing the transaction and then the
                // connection.
                transaction?.Dispose();
                cn?.Dispose();
            }
        }

        // Guard for edits of the bill's header totals: a bill's total can never go BELOW money
        // already settled against it by vendor payments or post-dated cheques — those records would
        // keep an original value the books can no longer support. Raise the amount instead, or
        // unallocate the excess.
        private async Task EnsureTotalCoversSettlementsAsync(IDbConnection cn, IDbTransaction transaction, BillMaster model)
        {
            // Half a cent of tolerance so rounding does not block a total equal to what was paid.
            // Example: 600 + 400 settled; a total of 999.996 passes (999.996 >= 999.995) while
            // 999.99 is refused.
            const decimal epsilon = 0.005m;
            // Adds vendor payment lines (excluding payments whose status equals the Cancelled
            // parameter, 3) and post-dated cheque lines with status 1 or 2, grouping by voucher
            // number so the error can list each one.
            SqlQuery = @"
SELECT x.`FullVchNo`, SUM(x.`Amount`) AS Amount FROM (
    SELECT pm.`FullVchNo`, d.`PayAmount` AS Amount FROM `TblVendorPaymentDetail` d
    INNER JOIN `TblVendorPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
    WHERE d.`BillId` = @Id AND d.`PayAmount` > 0
    UNION ALL
    SELECT p.`FullVchNo`, pd.`PayAmount` FROM `TblPDCPaymentDetail` pd
    INNER JOIN `TblPDCPayment` p ON pd.`PDCPaymentId` = p.`Id` AND p.`Status` IN (1,2)
    WHERE pd.`BillId` = @Id AND pd.`PayAmount` > 0
) x
GROUP BY x.`FullVchNo`
ORDER BY x.`FullVchNo`;";
            // Dapper maps the two result columns by position into the named tuple.
            var settlements = (await cn.QueryAsync<(string FullVchNo, decimal Amount)>(
                SqlQuery,
                new { model.Id, Cancelled = 3 }, transaction)).ToList();

            // With nothing settled any total is allowed, including a lower one.
            var settled = settlements.Sum(s => s.Amount);
            if (settled <= 0m || model.TotalAmountWithTax >= settled - epsilon) return;

            // Example breakdown text: "VP-12 600.00, PDC-3 400.00".
            var breakdown = string.Join(", ", settlements.Select(s => $"{s.FullVchNo} {s.Amount:N2}"));
            throw new InvalidOperationException(
                $"This bill already has {settled:N2} paid against it ({breakdown}), so its total cannot go down " +
                $"to {model.TotalAmountWithTax:N2}. Reduce or remove those payment amounts on this bill first, then edit it.");
        }

        /// <summary>
        /// Saves changes to an existing bill, including a draft being approved or an approved bill
        /// returned to draft, and reposts stock and journal as the new status requires. Returns
        /// true when the header UPDATE touched a row.
        /// </summary>
        public async Task<bool> UpdateAsync(BillMaster model)
        {
            // Runs before the transaction opens, with whether the bill is being saved as a draft.
            await EnsureDraftSaveAllowedAsync("TblBillMaster", model.Id, model.Status == BillStatus.Draft, "bill");
            await ValidateAndOptimizeModelAsync(model);
            ApplyRoundOff(model, _preferences);

            IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            var transaction = cn.BeginTransaction();
            try
            {
                // Read before the header UPDATE overwrites the stored status, so the log at the
                // end can tell a first approval from an ordinary modification.
                var wasDraft = await ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblBillMaster", model.Id);
                // Refused outright if the bill is a landed cost source or has an open allocation
                // targeting its stock.
                await EnsureNoOpenLandedCostAsync(cn, transaction, model.Id, "edited");
                // Uses the totals just computed by validation and round-off.
                await EnsureTotalCoversSettlementsAsync(cn, transaction, model);

                // Corrective edit of a fixed-asset purchase: the bill posts its costs onto the
                // bill's ASSET LINES and their depreciation drafts — nothing else changes until
                // the user accepts the refreshed amortization plan in the same edit.
                bool assetCostEdit = model.AssetCorrectionMode is AssetCorrectionMode.Retrospective
                    or AssetCorrectionMode.Prospective;
                // Stays null unless an asset correction mode is set; the null or empty map later
                // skips the asset cost adjustment.
                Dictionary<int, FixedAssetBillSync.ActiveAssetLine> activeAssetLines = null;
                if (assetCostEdit)
                {
                    // The asset lines currently live on this bill; the check below receives each
                    // line's id, item and quantity plus whether the bill stays approved.
                    activeAssetLines = await FixedAssetBillSync.ActiveLinesAsync(cn, transaction, model.Id);
                    // In correction mode the bill may be edited as long as those lines are kept;
                    // otherwise EnsureBillEditableAsync decides whether the bill may be edited at
                    // all.
                    FixedAssetBillSync.EnsureActiveLinesKept(model.Details
                            .Select(d => (d.Id, d.ItemId, d.Qty)),
                        model.Status == BillStatus.Approved,
                        activeAssetLines);
                }
                else
                    await FixedAssetBillSync.EnsureBillEditableAsync(cn, transaction, model.Id, "edited");

                // excludeSelfId makes the checks subtract what this bill already holds on each
                // source line, so saving an unchanged bill does not count its quantities twice.
                await ValidatePoQuantitiesAsync(cn, transaction, model, excludeSelfId: model.Id);
                await ValidateGrQuantitiesAsync(cn, transaction, model, excludeSelfId: model.Id);

                // Retrospective ledger edits must not be able to go back past already-posted
                // consumption (which would leave its cost layers short and push stock below zero
                // mid-way through the GL corrections) or push stock above zero in a warehouse that
                // has since gone to zero — checked first, before any GL work.
                var preferences = _preferences ?? await GetPreferencesAsync();
                // Negative stock allowance defaults to false when preferences are missing.
                await ValidateStockInDateNotMovedPastConsumptionAsync(cn, transaction, "Bill", model.Id, model.VchDateTime, preferences?.AllowNegativeStock ?? false);

                // Revert the price variance this Bill previously pushed onto its source receipt
                // lines; PostAccountingAsync below splits it again.
                await UndoPriceVarianceAsync(cn, transaction, model.Id);

                // Source purchase order and goods receipt ids, voucher number and UserIdAdd are
                // left out of the UPDATE, so they keep their stored values.
                SqlQuery = @"
UPDATE `TblBillMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `VendorId` = @VendorId,
    `Status` = @Status, `PaymentStatus` = @PaymentStatus, `Note` = @Note, `CustomFieldData` = @CustomFieldData,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate, `PayTermId` = @PayTermId, `DueDate` = @DueDate,
    `TotalAmount` = @TotalAmount, `TotalLineDiscount` = @TotalLineDiscount, `DocumentDiscountType` = @DocumentDiscountType,
    `DocumentDiscountValue` = @DocumentDiscountValue, `DocumentDiscountAmount` = @DocumentDiscountAmount,
    `TotalDiscountAmount` = @TotalDiscountAmount, `TotalAmountAfterDiscount` = @TotalAmountAfterDiscount,
    `TotalTaxableAmount` = @TotalTaxableAmount, `TotalTaxAmount` = @TotalTaxAmount, `RoundOffAmount` = @RoundOffAmount, `TotalAmountWithTax` = @TotalAmountWithTax,
    `ProjectId` = @ProjectId, `RefNumber` = @RefNumber, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

                // rows is the return value; with MySQL it can depend on whether any value actually
                // changed.
                int rows = await cn.ExecuteAsync(SqlQuery, BuildMasterParams(model), transaction);

                // Save detail lines (delete removed, update existing, insert new)
                await SaveDetailsAsync(cn, transaction, model);

                // An approved bill reposts everything; anything else is taken back to a state
                // without stock or journal.
                if (model.Status == BillStatus.Approved)
                {
                    // Only lines NOT sourced from a GR go through here.
                    var directLines = model.Details
                       .Where(d => d.SourceGoodsReceiptDetailId == null)
                       .ToList();

                    // Direct lines are reconciled against the stock rows this bill already posted
                    // instead of being deleted and written again.
                    if (directLines.Any())
                    {
                        await ReconcileStockInAsync(cn, transaction,
                       model.WarehouseId,
                       model.VchDateTime,
                       model.Id,
                       "Bill",
                       directLines,
                       _preferences,
                       model.ExchangeRate);
                    }
                    else
                    {
                        // With no direct lines left, every stock row this bill posted is removed,
                        // after the closing guard confirms the stock period allows changes.
                        await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "Bill", model.Id, "changed");
                        SqlQuery = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'Bill' AND `RefTrId` = @Id;";
                        await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);                        
                    }

                    // Price variance was undone earlier in this method, so this call splits it
                    // afresh from current balances.
                    await PostAccountingAsync(cn, transaction, model);
                    await UpdateSourceDocumentsAndRecalculateAsync(cn, transaction, model);
                }
                else
                {
                    // Revert to draft — remove stock and journal
                    await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "Bill", model.Id, "changed");
                    // Deletes by RefType and RefTrId, covering every stock row the bill ever
                    // posted.
                    SqlQuery = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'Bill' AND `RefTrId` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);
                    

                    // Removes the bill's journal entries; the last argument is the action word for
                    // the guard's message.
                    await ClearJournalEntriesAsync(cn, transaction, "Bill", model.Id, "edited");
                }

                // Header payment status = what has actually been paid toward this bill ('Paid'/'Partially Paid'/'Unpaid'),
                // not the bill's own lifecycle status (which is 'Approved' or 'Draft') — never fold the two together.
                await PaymentStatusHelper.RefreshBillAsync(cn, transaction, model.Id);

                // Only runs in correction mode with at least one active asset line; the correction
                // date defaults to today, truncated to the date.
                if (activeAssetLines is { Count: > 0 })
                    await _assetAdjustments.ApplyBillCostsAsync(cn, transaction, model.Id, activeAssetLines,
                        model.AssetCorrectionMode!.Value, (model.AssetCorrectionDate ?? DateTime.Today).Date,
                        model.UserIdModify ?? model.UserIdAdd);

                // Passes assetCostEdit so the draft sync knows a correction was applied in this
                // edit.
                await FixedAssetBillSync.SyncDraftsAsync(cn, transaction, model.Id, model.UserIdModify ?? model.UserIdAdd, assetCostEdit);

                // The user just explicitly RE-confirmed this bill, so its prepaid
                // source (if any) must be back to fully covered.
                await PrepaidSourceGuard.EnsureCoveredAsync(cn, transaction, "Bill", model.Id);
                // A bill stored as a draft and now saved in any other status logs as created;
                // every other edit logs as modified.
                if (wasDraft && model.Status != BillStatus.Draft)
                    await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "Bill", model.Id, "Bill " + model.FullVchNo, model.UserIdModify ?? 0);
                else
                    await ActivityLogHelper.LogAsync(cn, transaction, "Bill", model.Id, "Modified", "Bill " + model.FullVchNo + " was modified.", model.UserIdModify ?? 0);

                // All checks, reversals, reposts and logs commit together or not at all.
                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                transaction?.Dispose();
                cn?.Dispose();
            }
        }

        // Compares a GR-backed bill line's base value with the value it was received at, and splits
        // the difference into the share still on hand (asset) and the share already used (COGS).
        private async Task<(decimal receiptValue, decimal toAsset, decimal toCogs)> SplitPriceVarianceAsync(
            IDbConnection cn,
            IDbTransaction transaction,
            BillDetail line,
            decimal lineBase)
        {
            // Receipt cost per base unit of the goods receipt line: taxable amount in base
            // currency divided by quantity times pack. A zero or missing exchange rate or pack
            // counts as 1, and a zero quantity gives NULL. Example: 1000 at rate 1 for 10 units of
            // pack 1 gives 100.
            SqlQuery = @"
SELECT gd.`LineTaxableAmount` * COALESCE(NULLIF(gm.`ExchangeRate`, 0), 1) / NULLIF(gd.`Qty` * COALESCE(NULLIF(iu.`Pack`, 0), 1), 0)
FROM `TblGoodsReceiptDetail` gd
INNER JOIN `TblGoodsReceiptMaster` gm ON gm.`Id` = gd.`GoodsReceiptId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = gd.`ItemId` AND iu.`UnitId` = gd.`UnitId`
WHERE gd.`Id` = @Id;";
            // A missing receipt line or NULL result counts as a receipt cost of zero.
            decimal receiptUnitCost = await cn.ExecuteScalarAsync<decimal?>(SqlQuery, new { Id = line.SourceGoodsReceiptDetailId }, transaction) ?? 0;
            // The pack of the unit the bill line uses, which may differ from the receipt line's
            // unit.
            SqlQuery = "SELECT `Pack` FROM `TblItemUnit` WHERE `ItemId` = @ItemId AND `UnitId` = @UnitId;";
            decimal pack = await cn.ExecuteScalarAsync<decimal?>(SqlQuery, new { line.ItemId, line.UnitId }, transaction) ?? 1;
            // Example: unit cost 100, bill quantity 10, pack 1 gives a receipt value of 1000.
            decimal receiptValue = Math.Round(receiptUnitCost * line.Qty * (pack > 0 ? pack : 1m), 4);
            // Example: a bill line base of 1100 against 1000 gives a variance of 100; no variance
            // means nothing to split.
            decimal variance = lineBase - receiptValue;
            if (variance == 0) return (receiptValue, 0, 0);

            // The share of the received quantity that is still on hand takes the same share
            // of the variance; the rest has already been consumed.
            SqlQuery = @"
SELECT `ItemId`, `WarehouseId`, `BatchNumber`, `BaseQty` FROM `TblStockLedger`
WHERE `Flow` = 1 AND `RefType` = 'GoodsReceipt' AND `RefDtlId` = @Id ORDER BY `Id`;";
            // The stock-in rows (Flow = 1) the source receipt line posted, oldest first.
            var layers = (await cn.QueryAsync<(int ItemId, int WarehouseId, string BatchNumber, decimal BaseQty)>(
                SqlQuery, new { Id = line.SourceGoodsReceiptDetailId }, transaction)).ToList();
            // received sums the base quantity of those rows and remaining the part of it still on
            // hand; pooledOnHand tracks unbatched balance per warehouse as layers claim it.
            decimal received = 0, remaining = 0;
            var pooledOnHand = new Dictionary<int, decimal>();
            // Each layer can count as on hand up to its own quantity and up to what is actually in
            // stock.
            foreach (var layer in layers)
            {
                decimal onHand;
                // Batched stock is measured per batch; unbatched stock shares one warehouse
                // balance, queried once and then reduced as layers use it up.
                if (!string.IsNullOrEmpty(layer.BatchNumber))
                    onHand = await cn.ExecuteScalarAsync<decimal>(
                        "SELECT COALESCE(SUM(`Flow` * `BaseQty`), 0) FROM `TblStockLedger` WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `BatchNumber` = @BatchNumber;",
                        new { layer.ItemId, layer.WarehouseId, layer.BatchNumber }, transaction);
                else if (!pooledOnHand.TryGetValue(layer.WarehouseId, out onHand))
                    onHand = await cn.ExecuteScalarAsync<decimal>(
                        "SELECT COALESCE(SUM(`Flow` * `BaseQty`), 0) FROM `TblStockLedger` WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `BatchNumber` IS NULL;",
                        new { layer.ItemId, layer.WarehouseId }, transaction);
                // Example: two unbatched layers of 6 and 4 in one warehouse holding 7: the first
                // keeps 6 and leaves 1, the second keeps min(4, 1) = 1, so remaining is 7.
                decimal still = Math.Max(0, Math.Min(layer.BaseQty, onHand));
                // Only the unbatched pool is carried forward, so later layers cannot count the
                // same stock twice.
                if (string.IsNullOrEmpty(layer.BatchNumber)) pooledOnHand[layer.WarehouseId] = onHand - still;
                received += layer.BaseQty;
                remaining += still;
            }
            // Example: variance 100 with 4 of 10 received units on hand gives 40 to asset and 60
            // to COGS; with nothing received all of it goes to COGS.
            decimal toAsset = received > 0 ? Math.Round(variance * remaining / received, 4) : 0;
            // toAsset + toCogs always equals the variance, so the split never loses the rounding
            // remainder.
            return (receiptValue, toAsset, variance - toAsset);
        }

        // Spreads an amount over the unit cost of a goods receipt line's stock-in rows.
        private async Task AdjustGoodsReceiptCostAsync(
            IDbConnection cn,
            IDbTransaction transaction,
            int goodsReceiptDetailId,
            decimal amount)
        {
            // Total base quantity across the receipt line's stock-in rows, used to turn a total
            // amount into a per-unit delta.
            SqlQuery = @"SELECT COALESCE(SUM(`BaseQty`), 0) FROM `TblStockLedger` WHERE `Flow` = 1 AND `RefType` = 'GoodsReceipt' AND `RefDtlId` = @Id;";
            decimal totalQty = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { Id = goodsReceiptDetailId }, transaction);
            // With nothing received there is no row to carry the amount.
            if (totalQty <= 0) return;
            // Every stock-in row of the receipt line gets the same delta. Example: 40 over 10
            // units adds 4 to each row's unit cost, and -40 later takes it back off.
            SqlQuery = @"UPDATE `TblStockLedger` SET `UnitCost` = COALESCE(`UnitCost`, 0) + @Delta WHERE `Flow` = 1 AND `RefType` = 'GoodsReceipt' AND `RefDtlId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Delta = amount / totalQty, Id = goodsReceiptDetailId }, transaction);
        }

        // Restore every receipt line this Bill had adjusted and clear the stored split.
        private async Task UndoPriceVarianceAsync(IDbConnection cn, IDbTransaction transaction, int billId)
        {
            // Only lines with a stored nonzero asset share had moved receipt costs.
            SqlQuery = @"
SELECT `SourceGoodsReceiptDetailId`, `PriceVarianceToAsset` FROM `TblBillDetail`
WHERE `BillId` = @Id AND `SourceGoodsReceiptDetailId` IS NOT NULL AND `PriceVarianceToAsset` <> 0;";
            var adjusted = await cn.QueryAsync<(int GrDtlId, decimal ToAsset)>(SqlQuery, new { Id = billId }, transaction);
            // Subtracts exactly the amount each line previously added, using the current received
            // quantity to divide it.
            foreach (var prior in adjusted)
                await AdjustGoodsReceiptCostAsync(cn, transaction, prior.GrDtlId, -prior.ToAsset);
            // Clears the stored split on all lines of the bill so a later PostAccountingAsync
            // starts from zero.
            SqlQuery = "UPDATE `TblBillDetail` SET `PriceVarianceToAsset` = 0, `PriceVarianceToCogs` = 0 WHERE `BillId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = billId }, transaction);
        }

        /// <summary>
        /// Rebuilds the journal of an approved bill within a caller's transaction; non-approved
        /// bills are left as they are.
        /// </summary>
        public async Task RepostAccountingAsync(IDbConnection cn, IDbTransaction transaction, int billId)
        {
            // Loads the bill through GetByIdAsync, which opens its own connection rather than
            // using cn.
            var model = await GetByIdAsync(billId) ?? throw new InvalidOperationException($"Bill #{billId} not found.");
            if (model.Status != BillStatus.Approved) return;
            // Loads preferences only if this instance has none, since PostAccountingAsync throws
            // without them.
            _preferences ??= await GetPreferencesAsync()
                             ?? throw new InvalidOperationException("Invalid Preference Data!");
            // Undo before posting so receipt unit costs carry the new split once, not on top of
            // the old one.
            await UndoPriceVarianceAsync(cn, transaction, billId);
            await PostAccountingAsync(cn, transaction, model);
        }

        /// <summary>
        /// Shared guard for edit and cancel; action is inserted into the message, e.g. "edited" or
        /// "cancelled".
        /// </summary>
        private async Task EnsureNoOpenLandedCostAsync(IDbConnection cn, IDbTransaction transaction, int billId, string action)
        {
            if (await _landedCostRepo.IsBillUsedAsLandedCostSourceAsync(cn, transaction, billId))
                throw new InvalidOperationException("This Bill cannot be " + action + " because it has been used as a landed cost source. Cancel the related Landed Cost Allocation first.");

            // Counts allocations targeting this bill whose status equals the Open parameter, 1.
            SqlQuery = "SELECT COUNT(*) FROM `TblLandedCostAllocation` WHERE `TargetBillId` = @Id AND `Status` = @Open;";
            int openAllocations = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = billId, Open = 1 }, transaction);
            if (openAllocations > 0)
                throw new InvalidOperationException("This Bill cannot be " + action + " because landed cost has been allocated to its stock. Cancel the related Landed Cost Allocation first.");
        }

        /// <summary>
        /// Cancels a bill: releases its source quantities, removes its stock, reverses price
        /// variance and journal, all in one transaction. Returns true when the header row was
        /// updated.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            // Checks the cancel right before a connection is opened.
            await EnsureCancelRightAsync(userId, AppActivity.Bills, "bills");

            IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            var transaction = cn.BeginTransaction();
            try
            {
                // Landed cost links must be cancelled first.
                await EnsureNoOpenLandedCostAsync(cn, transaction, id, "cancelled");

                // Payments or post-dated cheques still allocated to the bill block the cancellation
                SqlQuery = @"
SELECT
  (SELECT COUNT(*) FROM `TblVendorPaymentDetail` d
   INNER JOIN `TblVendorPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` <> @PaymentCancelled
   WHERE d.`BillId` = @Id)
+ (SELECT COUNT(*) FROM `TblPDCPaymentDetail` pd
   INNER JOIN `TblPDCPayment` p ON pd.`PDCPaymentId` = p.`Id` AND p.`Status` IN (1,2)
   WHERE pd.`BillId` = @Id);";
                // Counts vendor payment lines not in the status passed as PaymentCancelled (3)
                // plus cheque lines with status 1 or 2; any count at all blocks the cancel,
                // regardless of amount.
                int allocations = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = id, PaymentCancelled = 3 }, transaction);
                if (allocations > 0)
                    throw new InvalidOperationException("This bill has payments or post-dated cheques allocated to it. Cancel those first.");

                // Refuses if the bill's asset records stop it, then removes its asset drafts.
                await FixedAssetBillSync.EnsureBillEditableAsync(cn, transaction, id, "cancelled");
                await FixedAssetBillSync.RemoveDraftsAsync(cn, transaction, id);

                SqlQuery = @"
UPDATE `TblBillMaster`
SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
                // The status and reason are written before the source resync below.
                int rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)BillStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                // Give the billed quantities back to the source PO and GR lines and recalculate their statuses
                SqlQuery = "SELECT `SourcePurchaseOrderDetailId`, `SourceGoodsReceiptDetailId` FROM `TblBillDetail` WHERE `BillId` = @Id;";
                // Source ids are read per line; either can be null for a direct line.
                var sources = (await cn.QueryAsync<(int? PoDetId, int? GrDetId)>(SqlQuery, new { Id = id }, transaction)).ToList();
                var sourcePoIds = new HashSet<int>();
                var sourceGrIds = new HashSet<int>();
                // Each PO and GR line is resynced per bill line, while the parent documents are
                // collected in sets so each is recalculated once.
                foreach (var source in sources)
                {
                    if (source.PoDetId != null)
                    {
                        await SyncPoLineConvertedQtyAsync(cn, transaction, source.PoDetId.Value);
                        sourcePoIds.Add(await GetPoIdForDetailAsync(cn, transaction, source.PoDetId.Value));
                    }
                    if (source.GrDetId != null)
                    {
                        await SyncGrLineConvertedQtyAsync(cn, transaction, source.GrDetId.Value);
                        SqlQuery = "SELECT `GoodsReceiptId` FROM `TblGoodsReceiptDetail` WHERE `Id` = @Id;";
                        sourceGrIds.Add(await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = source.GrDetId }, transaction));
                    }
                }
                // Receipts are recalculated first, then purchase orders, as in
                // UpdateSourceDocumentsAndRecalculateAsync.
                foreach (int grId in sourceGrIds)
                    await RecalculateGrStatusAsync(cn, transaction, grId, userId);
                foreach (int poId in sourcePoIds)
                    await RecalculatePoStatusAsync(cn, transaction, poId, userId);

                // Remove stock, restore receipt costs and reverse the journal
                await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "Bill", id, "changed");
                // Stock is removed only after the closing guard allows it; this happens whether or
                // not the bill was approved.
                SqlQuery = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'Bill' AND `RefTrId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);

                // Gives back any unit cost this bill had moved onto its source receipts.
                await UndoPriceVarianceAsync(cn, transaction, id);
                // The reversal is dated today, not on the bill date.
                await CancelJournalAsync(cn, transaction, "Bill", id, DateTime.Today, "Reversal - Bill cancelled");
                // Same prepaid source check as at the end of UpdateAsync.
                await PrepaidSourceGuard.EnsureCoveredAsync(cn, transaction, "Bill", id);

                transaction.Commit();
                // rows is 0 when no bill has the id, but everything above still runs and commits.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                transaction?.Dispose();
                cn?.Dispose();
            }
        }

        /// <summary>
        /// Builds the full journal for an approved bill in base currency and posts it: credit
        /// payables with the grand total, debit item, receipt-clearing, variance, tax and round-off
        /// accounts, then absorb rounding residue.
        /// </summary>
        private async Task PostAccountingAsync(IDbConnection cn, IDbTransaction transaction, BillMaster model)
        {
            // _preferences must have been loaded by validation or RepostAccountingAsync.
            if (_preferences == null) throw new Exception("Failed to fetch preference!");

            int? payableAccId = _preferences.AccIdPayable;
            if (payableAccId == null) throw new InvalidOperationException("Default Accounts Payable account is not configured in Preferences.");

            int apAccId = payableAccId.Value;
            // Every amount below is multiplied by this rate and rounded to four places.
            decimal exchRate = model.ExchangeRate;

            // The payable credit is added first; the debits follow in the order of the groups
            // built below.
            var entries = new List<JournalEntry>();

            // Credit Accounts Payable — bill total (base currency)
            entries.Add(new JournalEntry
            {
                TranDate = model.VchDateTime,
                AccId = apAccId,
                CrAmount = Math.Round(model.TotalAmountWithTax * exchRate, 4),
                DrAmount = 0,
                RefType = "Bill",
                RefTrId = model.Id,
                Narration = $"Bill {model.FullVchNo}",
                BranchId = model.BranchId,
                ProjectId = model.ProjectId,
                ClientId = model.VendorId,

            });

            // Debit item accounts — line amounts grouped by item account
            var itemAccountCredits = new Dictionary<(int AccId, int ItemId, int TypeId), decimal>();
            // Tax accounts — grouped by recoverable tax account
            var taxAccountDebits = new Dictionary<int, decimal>();
            // Sum of receipt values of all goods-receipt-backed inventory lines, posted as one
            // debit.
            decimal grniAmount = 0;
            // Keyed per account and item so the variance entries keep item detail; values may be
            // negative.
            var toAssetCredit = new Dictionary<(int AccId, int ItemId), decimal>(); // per (asset acc, item)
            var cogsDebit = new Dictionary<(int CogsAccId, int ItemId), decimal>(); // per (cogs acc, item)

            // Each line does its own item and tax account lookups within the transaction.
            foreach (var line in model.Details)
            {
                // Fixed-asset items (TypeId = 4) are debited to their asset category's asset account.
                SqlQuery = @"
SELECT i.`TypeId`, i.`AccIdAsset`, i.`AccIdExp`, i.`AccIdCogs`, ac.`AccIdAsset` AS FixedAssetAccId
FROM `TblItem` i
LEFT JOIN `TblAssetCategory` ac ON ac.`Id` = i.`AssetCategoryId`
WHERE i.`ItemId` = @ItemId;";
                // Item type and accounts; the left join supplies the asset category's account for
                // fixed assets.
                var itemMap = await cn.QuerySingleOrDefaultAsync<(int TypeId, int? AccIdAsset, int? AccIdExp, int? AccIdCogs, int? FixedAssetAccId)>(SqlQuery, new { ItemId = line.ItemId }, transaction);
                // Type 4 is handled as a fixed asset item in this method.
                if (itemMap.TypeId == 4)
                {
                    if (itemMap.FixedAssetAccId is not int faAcc)
                        throw new InvalidOperationException($"'{line.ItemName}' is a Fixed Asset item without an asset category. Set its asset category first.");
                    // Reusing the expense slot means fixed assets take the non-inventory branch
                    // below and are debited to the category's account.
                    itemMap.AccIdExp = faAcc;
                }

                // Types 2 and 3 are treated as stocked items and debit the inventory account.
                bool isInventory = itemMap.TypeId == 2 || itemMap.TypeId == 3;
                // Example: taxable 100 at rate 1.5 gives 150.0000.
                decimal lineBase = Math.Round(line.LineTaxableAmount * exchRate, 4);

                // Only stocked lines taken from a goods receipt go through the variance split;
                // direct stocked lines and every other type take the plain debit branch.
                if (isInventory && line.SourceGoodsReceiptDetailId is not null)
                {
                    // GR-backed inventory line: clear Goods Received Not Invoiced at the receipt's
                    // value and split the price difference between stock still on hand (asset)
                    // and stock already used (COGS).
                    if (itemMap.AccIdAsset is not int assetAcc) throw new InvalidOperationException($"Item '{line.ItemName}' has no inventory (asset) account.");
                    if (itemMap.AccIdCogs is not int cogsAcc) throw new InvalidOperationException($"Item '{line.ItemName}' has no COGS account.");
                    // Reads stock balances, so it depends on stock-in already having been posted
                    // in this transaction.
                    var split = await SplitPriceVarianceAsync(cn, transaction, line, lineBase);
                    // Example: a receipt value of 1000 and a bill line base of 1100 adds 1000
                    // here, 40 to asset and 60 to COGS when 4 of 10 units remain, so the debits
                    // still sum to 1100.
                    grniAmount += split.receiptValue;
                    // Adds into any amount already gathered for the same account and item, so
                    // several lines of one item make one entry.
                    toAssetCredit[(assetAcc, line.ItemId)] = toAssetCredit.GetValueOrDefault((assetAcc, line.ItemId)) + split.toAsset;
                    cogsDebit[(cogsAcc, line.ItemId)] = cogsDebit.GetValueOrDefault((cogsAcc, line.ItemId)) + split.toCogs;
                    // The split is kept both on the model and in the table, where
                    // UndoPriceVarianceAsync reads it later.
                    line.PriceVarianceToAsset = split.toAsset;
                    line.PriceVarianceToCogs = split.toCogs;
                    // Persist the split on the line.
                    SqlQuery = "UPDATE `TblBillDetail` SET `PriceVarianceToAsset` = @ToAsset, `PriceVarianceToCogs` = @ToCogs WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, new { ToAsset = split.toAsset, ToCogs = split.toCogs, line.Id }, transaction);
                    // Moves the on-hand share into the receipt's stock-in unit cost; a zero share
                    // leaves the receipt untouched.
                    if (split.toAsset != 0) await AdjustGoodsReceiptCostAsync(cn, transaction, line.SourceGoodsReceiptDetailId.Value, split.toAsset);
                }
                else
                {
                    // Inventory lines debit the asset account, the rest the expense slot, which
                    // for fixed assets now holds the category's asset account.
                    int? accId = isInventory
                        ? itemMap.AccIdAsset
                        : itemMap.AccIdExp;

                    // Keyed with TypeId so the narration below can name the kind of account.
                    if (accId is int a)
                        itemAccountCredits[(a, line.ItemId, itemMap.TypeId)] = itemAccountCredits.GetValueOrDefault((a, line.ItemId, itemMap.TypeId)) + lineBase;
                }

                // Recoverable tax on this line
                if (line.LineTaxAmount > 0)
                {
                    // The recoverable tax account comes from the tax template on the line.
                    SqlQuery = "SELECT `RecevableAccId` FROM `TblTaxTemplate` WHERE `Id` = @TaxId;";
                    int? taxAccId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { line.TaxId }, transaction);
                    // Tax amounts of lines sharing an account are summed into one debit.
                    if (taxAccId is int ta)
                        taxAccountDebits[ta] = taxAccountDebits.GetValueOrDefault(ta) + Math.Round(line.LineTaxAmount * exchRate, 4);
                }
            }

            // Debit item accounts
            foreach (var grouped in itemAccountCredits)
            {
                // Example: a type 3 item reads "Bill B-7 - Asset", type 4 "Bill B-7 - Fixed
                // Asset", any other "Bill B-7 - Expense".
                string narration = grouped.Key.TypeId switch
                {
                    2 or 3 => $"Bill {model.FullVchNo} - Asset",
                    4 => $"Bill {model.FullVchNo} - Fixed Asset",
                    _ => $"Bill {model.FullVchNo} - Expense"
                };
                entries.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = grouped.Key.AccId,
                    DrAmount = grouped.Value,
                    RefType = "Bill",
                    RefTrId = model.Id,
                    Narration = narration,
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ItemId = grouped.Key.ItemId,
                    ClientId = model.VendorId,

                });
            }

            // Skipped when no line was goods-receipt-backed or their receipt values sum to zero.
            if (grniAmount != 0)
            {
                // Debit Goods Received Not Invoiced at the receipt value of the GR-backed lines.
                int? grniClear = _preferences.AccIdGoodsReceivedNotInvoiced;
                // The account is required only when there is an amount to post to it.
                if (grniClear == null) throw new InvalidOperationException("The Goods Received Not Invoiced account is not configured in Preferences.");
                entries.Add(JE(grniAmount, grniClear.Value, null,
                    $"Bill {model.FullVchNo} - Goods received (clears GRNI)"));
            }
            // Positive values debit and negative ones credit through JE, so a bill cheaper than
            // the receipt credits asset and COGS.
            foreach (var kv in toAssetCredit.Where(v => v.Value != 0))
                entries.Add(JE(kv.Value, kv.Key.AccId, kv.Key.ItemId,
                    $"Bill {model.FullVchNo} - Price difference (stock on hand)"));
            // Zero amounts are left out so no empty entries are posted.
            foreach (var kv in cogsDebit.Where(v => v.Value != 0))
                entries.Add(JE(kv.Value, kv.Key.CogsAccId, kv.Key.ItemId,
                    $"Bill {model.FullVchNo} - Price difference (stock already used)"));

            // Debit each input tax account
            foreach (var taxGroup in taxAccountDebits)
            {
                entries.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = taxGroup.Key,
                    DrAmount = taxGroup.Value,
                    RefType = "Bill",
                    RefTrId = model.Id,
                    Narration = $"Bill {model.FullVchNo} - Input Tax Receivable",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ClientId = model.VendorId,

                });
            }

            // Round-off posting
            if (model.RoundOffAmount != 0)
            {
                // Required only when the bill carries a round-off amount.
                int? roundOffAccId = _preferences.AccIdRoundOff;
                if (roundOffAccId == null) throw new InvalidOperationException("Default Round Off account is not configured in Preferences.");

                // Example: a round-off of 0.30 at rate 2 debits 0.60; -0.30 would credit 0.60.
                decimal roundOff = Math.Round(model.RoundOffAmount * exchRate, 4);
                // The sign picks the side, so one entry handles both upward and downward rounding.
                entries.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = roundOffAccId.Value,
                    DrAmount = roundOff > 0 ? roundOff : 0,
                    CrAmount = roundOff < 0 ? -roundOff : 0,
                    RefType = "Bill",
                    RefTrId = model.Id,
                    Narration = $"Bill {model.FullVchNo} - Round Off",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ClientId = model.VendorId
                });
            }

            // Residual conversion smoothing: line bases are rounded, so without this the
            // entries for a foreign bill can be off by the rounding remainder.
            TransactionRepoBase.AbsorbConversionResidual(entries, exchRate, _preferences?.AccIdRoundOff,
                $"Bill {model.FullVchNo} - Round Off");

            // Posts the gathered entries on the caller's connection and transaction, so they
            // commit with the bill.
            await PostJournalEntriesAsync1(cn, transaction, entries, false);

            // Local helper turning a signed amount into one side of an entry: amounts above zero
            // go to debit, below zero to credit, and zero leaves both sides at zero.
            JournalEntry JE(decimal amount, int accId, int? itemId, string narration) => new JournalEntry
            {
                TranDate = model.VchDateTime,
                AccId = accId,
                DrAmount = amount > 0 ? amount : 0,
                CrAmount = amount < 0 ? -amount : 0,
                RefType = "Bill",
                RefTrId = model.Id,
                Narration = narration,
                BranchId = model.BranchId,
                ProjectId = model.ProjectId,
                ItemId = itemId,
                ClientId = model.VendorId
            };
        }

        /// <summary>
        /// After saving a posted Bill:
        /// 1. Point each BillDetail's Converted* to its source doc lines
        /// 2. Recalculate GR status from Bill conversions
        /// 3. Recalculate PO status from GR/Bill conversions
        /// </summary>
        private async Task UpdateSourceDocumentsAndRecalculateAsync(
            IDbConnection cn,
            IDbTransaction transaction,
            BillMaster model)
        {
            // Sets so each purchase order and goods receipt is recalculated and logged once,
            // however many lines point to it.
            var sourcePoIds = new HashSet<int>();
            var sourceGrIds = new HashSet<int>();

            foreach (var line in model.Details)
            {
                // PO line conversion
                if (line.SourcePurchaseOrderDetailId != null)
                {
                    // Resyncs the PO line's converted quantity, then looks up its parent PO.
                    await SyncPoLineConvertedQtyAsync(cn, transaction, line.SourcePurchaseOrderDetailId.Value);
                    SqlQuery = "SELECT `PurchaseOrderId` FROM `TblPurchaseOrderDetail` WHERE `Id` = @Id;";
                    int s = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = line.SourcePurchaseOrderDetailId }, transaction);
                    sourcePoIds.Add(s);
                }

                // GR line conversion
                if (line.SourceGoodsReceiptDetailId != null)
                {
                    // A receipt-backed line resyncs the receipt line, and the receipt line's own
                    // PO link adds that purchase order to the set too.
                    await SyncGrLineConvertedQtyAsync(cn, transaction, line.SourceGoodsReceiptDetailId.Value);
                    SqlQuery = "SELECT `GoodsReceiptId`, `SourcePurchaseOrderDetailId` FROM `TblGoodsReceiptDetail` WHERE `Id` = @Id;";
                    // QuerySingleAsync throws when the receipt line is missing, which rolls back
                    // the caller's transaction.
                    var grLine = await cn.QuerySingleAsync<(int GoodsReceiptId, int? SourcePurchaseOrderDetailId)>(SqlQuery, new { Id = line.SourceGoodsReceiptDetailId }, transaction);
                    sourceGrIds.Add(grLine.GoodsReceiptId);


                    // Also collect PO from GR detail itself
                    // GR detail has SourcePurchaseOrderDetailId — use it as fallback PO link
                    if (grLine.SourcePurchaseOrderDetailId != null)
                        sourcePoIds.Add(await GetPoIdForDetailAsync(cn, transaction, grLine.SourcePurchaseOrderDetailId.Value));
                }
            }

            // Notify + recalculate each affected GR
            foreach (int grId in sourceGrIds)
            {
                // Logged with UserIdAdd even when this runs from an edit.
                await RecalculateGrStatusAsync(cn, transaction, grId, model.UserIdAdd);
                await ActivityLogHelper.LogAsync(cn, transaction, "GoodsReceipt", grId, "ConvertedToBill", $"Billed via {model.FullVchNo}.", model.UserIdAdd);
            }

            // Notify + recalculate each affected PO
            foreach (int poId in sourcePoIds)
            {
                await RecalculatePoStatusAsync(cn, transaction, poId, model.UserIdAdd);
                await ActivityLogHelper.LogAsync(cn, transaction, "PurchaseOrder", poId, "ConvertedToBill", $"Billed via {model.FullVchNo}.", model.UserIdAdd);
            }
        }

        /// <summary>
        /// Brings the stored lines in line with model.Details: deletes lines dropped from the
        /// model, updates kept ones and inserts new ones, renumbering LineNo from 1 in model order.
        /// </summary>
        private async Task SaveDetailsAsync(IDbConnection cn, IDbTransaction transaction, BillMaster model)
        {
            // Delete rows no longer on the bill, update the kept ones and insert the new ones
            SqlQuery = "SELECT `Id` FROM `TblBillDetail` WHERE `BillId` = @Id;";
            // Ids already stored for this bill; a new bill has none.
            var existingIds = (await cn.QueryAsync<int>(SqlQuery, new { Id = model.Id }, transaction)).ToHashSet();
            var savedIds = model.Details.Where(d => d.Id > 0).Select(d => d.Id).ToHashSet();
            var toDelete = existingIds.Except(savedIds).ToList();
            if (toDelete.Any())
            {
                // Source links are read before the DELETE removes the rows that hold them.
                SqlQuery = "SELECT `SourcePurchaseOrderDetailId`, `SourceGoodsReceiptDetailId` FROM `TblBillDetail` WHERE `Id` IN @Ids;";
                var removedSources = (await cn.QueryAsync<(int? PoDetId, int? GrDetId)>(SqlQuery, new { Ids = toDelete }, transaction)).ToList();
                SqlQuery = "DELETE FROM `TblBillDetail` WHERE `Id` IN @Ids;";
                await cn.ExecuteAsync(SqlQuery, new { Ids = toDelete }, transaction);
                // The resync runs after the DELETE, once the removed lines are gone from the
                // table.
                foreach (var source in removedSources)
                {
                    if (source.PoDetId.HasValue)
                    {
                        await SyncPoLineConvertedQtyAsync(cn, transaction, source.PoDetId.Value);
                        await RecalculatePoStatusAsync(cn, transaction, await GetPoIdForDetailAsync(cn, transaction, source.PoDetId.Value), model.UserIdModify ?? model.UserIdAdd);
                    }
                    if (source.GrDetId.HasValue)
                    {
                        await SyncGrLineConvertedQtyAsync(cn, transaction, source.GrDetId.Value);
                        SqlQuery = "SELECT `GoodsReceiptId` FROM `TblGoodsReceiptDetail` WHERE `Id` = @Id;";
                        await RecalculateGrStatusAsync(cn, transaction, await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = source.GrDetId }, transaction), model.UserIdModify ?? model.UserIdAdd);
                    }
                }
            }            
            // LineNo follows the order of model.Details, so reordered lines are stored in their
            // new order.
            int lineNo = 1;
            foreach (var line in model.Details)
            {
                line.BillId = model.Id;
                line.LineNo = lineNo++;

                // A positive id not stored under this bill is inserted as a new line rather than
                // updated.
                if (line.Id > 0 && existingIds.Contains(line.Id))
                {
                    SqlQuery = @"
UPDATE `TblBillDetail` SET
    `LineNo` = @LineNo, `ItemId` = @ItemId, `Description` = @Description, `UnitId` = @UnitId, `TaxId` = @TaxId,
    `Qty` = @Qty, `Rate` = @Rate, `DiscRate` = @DiscRate,
    `LineAmount` = @LineAmount, `LineDiscount` = @LineDiscount, `LineAmountAfterDiscount` = @LineAmountAfterDiscount,
    `DocumentDiscountAllocated` = @DocumentDiscountAllocated, `TotalDiscount` = @TotalDiscount,
    `AmountAfterDiscount` = @AmountAfterDiscount, `LineTaxableAmount` = @LineTaxableAmount,
    `LineTaxAmount` = @LineTaxAmount, `LineAmountWithTax` = @LineAmountWithTax
WHERE `Id` = @Id;";
                    // Source PO and GR links are left out of the UPDATE, so an existing line keeps
                    // the sources it was inserted with.
                    await cn.ExecuteAsync(SqlQuery, line, transaction);
                }
                else
                {
                    SqlQuery = @"
INSERT INTO `TblBillDetail`
(`BillId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `TaxId`, `Qty`, `Rate`, `DiscRate`,
 `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, `DocumentDiscountAllocated`, `TotalDiscount`,
 `AmountAfterDiscount`, `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`,
 `SourcePurchaseOrderDetailId`, `SourceGoodsReceiptDetailId`)
VALUES
(@BillId, @LineNo, @ItemId, @Description, @UnitId, @TaxId, @Qty, @Rate, @DiscRate,
 @LineAmount, @LineDiscount, @LineAmountAfterDiscount, @DocumentDiscountAllocated, @TotalDiscount,
 @AmountAfterDiscount, @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax,
 @SourcePurchaseOrderDetailId, @SourceGoodsReceiptDetailId);
SELECT LAST_INSERT_ID();";
                    // The new id is written back so later steps, such as the price variance
                    // update, address this line.
                    int s = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);
                    line.Id = s;
                }
            }
        }

        /// <summary>
        /// Shared parameters for the header INSERT and UPDATE; enums are cast to int to match how
        /// statuses are compared elsewhere in this file.
        /// </summary>
        private object BuildMasterParams(BillMaster m) => new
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
            m.SourceGoodsReceiptId,
            Status = (int)m.Status,
            PaymentStatus = (int)m.PaymentStatus,
            m.Note,
            m.CustomFieldData,
            m.CurrencyId,
            m.ExchangeRate,
            m.PayTermId,
            m.DueDate,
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
            m.ProjectId,
            m.RefNumber,
            m.UserIdAdd,
            m.UserIdModify
        };

        /// <summary>
        /// Validation and preparation shared by AddAsync and UpdateAsync: checks rights, required
        /// fields and lines, numbers lines, loads _preferences and computes totals on the model.
        /// Returns true or throws.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(BillMaster model)
        {
            // ── PERMISSION CHECK ──
            BillMaster? existingdata = null;
            // The stored bill is loaded once and used both for the 24-hour rule and by the
            // item-level validation.
            if (model.Id > 0)
            {
                existingdata = await GetByIdAsync(model.Id);
            }

            // A new bill needs the Add right of the user who creates it.
            if (model.Id < 1)
            {
                if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.Bills, RightType.Add))
                {
                    throw new UnauthorizedAccessException("Not authorised to create bills");
                }
            }
            else
            {
                // An edit is checked against UserIdModify, which must be set.
                if (model.UserIdModify == null) throw new ArgumentNullException("Invalid user");
                // Full access passes; otherwise a user may still edit their own draft.
                bool allowed = await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.Bills, RightType.FullAccess);
                if (!allowed)
                    allowed = await CanEditOwnDraftAsync(model.UserIdModify.Value, AppActivity.Bills, "TblBillMaster", model.Id);
                if (!allowed)
                {
                    // Otherwise the ModifyOneDay right covers only bills created within the last
                    // 24 hours. Example: created 20 hours ago passes with that right, 30 hours ago
                    // fails.
                    if (existingdata != null && (DateTime.UtcNow - existingdata.CreatedAt <= TimeSpan.FromHours(24)))
                    {
                        if (!await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.Bills, RightType.ModifyOneDay))
                        {
                            throw new UnauthorizedAccessException("Not authorised to modify this bill");
                        }
                    }
                    else
                    {
                        throw new UnauthorizedAccessException("Not authorised to modify this bill after 24 hours. Modify right is required.");
                    }
                }
            }

            // Item-level checks and preparation run before the bill-specific rules below.
            await ValidateAndOptimizeItemBasedTransactionAsync(model, existingdata);
            // ── TRANSACTION-SPECIFIC BUSINESS VALIDATIONS ──
            if (model.VendorId <= 0)
                throw new InvalidOperationException("Vendor is required.");

            if (!model.Details.Any())
                throw new InvalidOperationException("At least one item line is required.");

            if (model.PayTermId == null || model.PayTermId < 1)
                throw new InvalidOperationException("Payment Term is required.");

            // The warehouse may be empty only when the whole bill comes from a goods receipt.
            if (model.SourceGoodsReceiptId == null && model.WarehouseId <= 0)
                throw new InvalidOperationException("Warehouse is required when this Bill is not sourced from a Goods Receipt.");

            int lineNo = 1;
            foreach (var line in model.Details)
            {
                if (line.ItemId <= 0) throw new InvalidOperationException("Each line must have an item selected.");
                if (line.Qty <= 0) throw new InvalidOperationException("Line quantity must be greater than zero.");
                // Numbers lines from 1 in model order; SaveDetailsAsync numbers them again when
                // saving.
                line.LineNo = lineNo++;
            }

            // Stored on the instance for the posting steps that follow in the same save.
            _preferences = await GetPreferencesAsync()
                ?? throw new InvalidOperationException("Fiscal preferences are not configured!, Go to settings and configure first.");

            // Runs last, once lines are checked and preferences are known.
            CalculateTotals(model, _preferences);
            return true;
        }

        /// <summary>
        /// Caps each receipt-backed line so the bills taken from one goods receipt line never
        /// exceed its received quantity.
        /// </summary>
        private async Task ValidateGrQuantitiesAsync(IDbConnection cn, IDbTransaction transaction,
            BillMaster model, int? excludeSelfId)
        {
            // Only lines sourced from a GR are checked here — direct lines have no cap,
            // beyond their own source PO detail's remaining balance.
            foreach (var line in model.Details.Where(l => l.SourceGoodsReceiptDetailId.HasValue))
            {
                SqlQuery = "SELECT `Qty`, `ConvertedQtyToBill` FROM `TblGoodsReceiptDetail` WHERE `Id` = @Id;";
                // A missing receipt line reads as quantity 0, so any positive quantity then fails.
                var grLine = await cn.QuerySingleOrDefaultAsync<(decimal Qty, decimal ConvertedQtyToBill)>(SqlQuery,
                    new { Id = line.SourceGoodsReceiptDetailId }, transaction);

                decimal alreadyBilled = grLine.ConvertedQtyToBill;

                // On edit, this bill's stored quantity on the receipt line is taken off, since the
                // model's lines replace it.
                if (excludeSelfId.HasValue)
                {
                    SqlQuery = @"
SELECT COALESCE(SUM(bd.`Qty`), 0)
FROM `TblBillDetail` bd
WHERE bd.`SourceGoodsReceiptDetailId` = @GrDetailId AND bd.`BillId` = @SelfId;";
                    decimal selfCommitted = await cn.ExecuteScalarAsync<decimal>(SqlQuery,
                        new { GrDetailId = line.SourceGoodsReceiptDetailId, SelfId = excludeSelfId }, transaction);
                    alreadyBilled -= selfCommitted;
                }

                // Sums every model line on the same receipt line. Example: received 50, other
                // bills 30, two model lines of 15 and 10 give 55 > 50, so it throws with 20
                // available.
                decimal totalSourced = alreadyBilled + model.Details.Where(d => d.SourceGoodsReceiptDetailId == line.SourceGoodsReceiptDetailId).Sum(d => d.Qty);
                if (totalSourced > grLine.Qty)
                {
                    decimal available = grLine.Qty - alreadyBilled;
                    throw new InvalidOperationException(
                        $"Cannot bill {line.Qty:N2} of '{line.ItemName}' — only {available:N2} remaining on the source Goods Receipt line.");
                }
            }
        }

        /// <summary>
        /// Caps PO-backed lines against the PO line's quantity, which goods receipts and direct
        /// bills draw from together.
        /// </summary>
        private async Task ValidatePoQuantitiesAsync(IDbConnection cn, IDbTransaction transaction,
            BillMaster model, int? excludeSelfId = null)
        {
            foreach (var line in model.Details)
            {
                if (line.SourcePurchaseOrderDetailId != null)
                {
                    SqlQuery = "SELECT `Qty`, `ConvertedQtyToGR`, `ConvertedQtyToDirectBill` FROM `TblPurchaseOrderDetail` WHERE `Id` = @Id;";
                    var poLine = await cn.QuerySingleOrDefaultAsync<(decimal Qty, decimal ConvertedQtyToGR, decimal ConvertedQtyToDirectBill)>(SqlQuery,
                        new { Id = line.SourcePurchaseOrderDetailId }, transaction);

                    // A PO line's quantity is shared between Goods Receipts and direct Bills.
                    decimal pooledCommitted = poLine.ConvertedQtyToGR + poLine.ConvertedQtyToDirectBill;

                    // As in the receipt check, on edit this bill's own stored quantity is taken
                    // out before adding the model's lines.
                    if (excludeSelfId.HasValue)
                    {
                        SqlQuery = @"
SELECT COALESCE(SUM(bd.`Qty`), 0)
FROM `TblBillDetail` bd
WHERE bd.`SourcePurchaseOrderDetailId` = @PoDetailId AND bd.`BillId` = @SelfId;";
                        decimal selfCommitted = await cn.ExecuteScalarAsync<decimal>(SqlQuery,
                            new { PoDetailId = line.SourcePurchaseOrderDetailId, SelfId = excludeSelfId }, transaction);
                        pooledCommitted -= selfCommitted;
                    }

                    // Example: PO 100, receipts 40, direct bills 30, this bill's stored 10 gives
                    // 60; model lines of 25 total 85 and pass, 45 total 105 and fail with 40
                    // available.
                    decimal totalSourced = pooledCommitted + model.Details.Where(d => d.SourcePurchaseOrderDetailId == line.SourcePurchaseOrderDetailId).Sum(d => d.Qty);

                    if (totalSourced > poLine.Qty)
                    {
                        decimal totalAvailable = poLine.Qty - pooledCommitted;
                        throw new InvalidOperationException(
                            $"Cannot bill {line.Qty:N2} of '{line.ItemName}' — only {totalAvailable:N2} remaining on the source Purchase Order line (already committed to Goods Receipt(s) and/or Bill(s)).");
                    }
                }
            }
        }

        /// <summary>
        /// Fetches approved bill lines of one item in accessible branches, split into the given
        /// vendor's rows and all other vendors' rows, newest first.
        /// </summary>
        public async Task<ItemSalesHistory> GetItemPurchaseHistoryAsync(int itemId, int vendorId, List<int> accessibleBranchIds, int limit)
        {
            var result = new ItemSalesHistory();
            // No item or no visible branches gives an empty history without querying.
            if (itemId <= 0 || !accessibleBranchIds.Any()) return result;

            // One parameter set serves both queries; each query uses only the parameters its text
            // names.
            var param = new
            {
                ItemId = itemId,
                VendorId = vendorId,
                Status = (int)BillStatus.Approved,
                BranchIds = accessibleBranchIds,
                Limit = limit
            };

            // The {0} placeholder takes the vendor condition; the vendor columns are aliased
            // CustomerId and CustomerName to fit ItemSalesHistoryRow.
            const string sql = @"
SELECT m.`Id` AS InvoiceId, m.`FullVchNo`, m.`VchDateTime`, m.`VendorId` AS CustomerId, c.`ClientName` AS CustomerName,
       d.`UnitId`, u.`Name` AS UnitName, d.`Qty`, d.`Rate`, d.`DiscRate`, cur.`Code` AS CurrencyCode
FROM `TblBillDetail` d
INNER JOIN `TblBillMaster` m ON d.`BillId` = m.`Id`
INNER JOIN `TblClient` c ON m.`VendorId` = c.`Id`
INNER JOIN `TblUnits` u ON d.`UnitId` = u.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
WHERE d.`ItemId` = @ItemId
  AND m.`Status` = @Status
  AND m.`BranchId` IN @BranchIds
  AND {0}
ORDER BY m.`VchDateTime` DESC, m.`Id` DESC
LIMIT @Limit;";

            // LIMIT applies to each list separately, so a limit of 5 returns up to 5 rows per
            // list.
            result.SameCustomer = (await GetDataListAsync<ItemSalesHistoryRow>(
                string.Format(sql, "m.`VendorId` = @VendorId"), param)).ToList();
            // Rows of every vendor other than the given one.
            result.OtherCustomers = (await GetDataListAsync<ItemSalesHistoryRow>(
                string.Format(sql, "m.`VendorId` <> @VendorId"), param)).ToList();

            return result;
        }
    }
}
