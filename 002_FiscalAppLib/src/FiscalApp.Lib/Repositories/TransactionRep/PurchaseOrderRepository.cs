/*
 * Reads, writes and cancels purchase orders stored in TblPurchaseOrderMaster and
 * TblPurchaseOrderDetail through Dapper SQL. The list methods return master rows joined with
 * vendor, currency and branch names, while GetByIdAsync loads one order with its lines, each
 * item's alternative units, and the goods receipt and bill lines traced back to each order line.
 * AddAsync and UpdateAsync first run ValidateAndOptimizeModelAsync, which checks rights and
 * required fields, numbers the lines and computes totals from preferences. They then write the
 * master and the lines through SaveDetailsAsync, log the activity and commit, all in one
 * transaction. Each method assigns SqlQuery before it runs, so no query text carries over between
 * calls.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Models.UiModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Helpers such as DapperConnection, GetDataListAsync, the authorisation checks, voucher
    /// numbering and CalculateTotals are not declared here, so they come from the
    /// ItemTransactionRepoBase chain.
    /// </summary>
    public class PurchaseOrderRepository : ItemTransactionRepoBase, IPurchaseOrderRepository
    {
        /// <summary>
        /// Set by ValidateAndOptimizeModelAsync just before CalculateTotals uses it, and kept on
        /// the instance after that call.
        /// </summary>
        private Preference _preferences;

        /// <summary>
        /// Passes the tenant context and the item and unit repositories to the base class and keeps
        /// no state of its own.
        /// </summary>
        public PurchaseOrderRepository(
            Repositories.MultiTenancyRep.ITenantContext tenantContext,
            IMasterRepository<Item> itemRepo,
            IMasterRepository<Unit> unitRepo)
            : base(tenantContext, itemRepo, unitRepo)
        {
        }

        /// <summary>
        /// Inner joins leave out any order whose vendor, currency or branch row is missing, and the
        /// newest voucher date comes first.
        /// </summary>
        public async Task<IEnumerable<PurchaseOrderMaster>> GetAllAsync()
        {
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblPurchaseOrderMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<PurchaseOrderMaster>(SqlQuery);
        }

        public async Task<IEnumerable<PurchaseOrderMaster>> GetAllByClientAsync(int ClientId)
        {
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblPurchaseOrderMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.`VendorId` = @ClientId
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<PurchaseOrderMaster>(SqlQuery, new { ClientId });
        }

        /// <summary>
        /// Loads an order in two round trips: the master row, then its lines in LineNo order.
        /// Returns null when no master row matches.
        /// </summary>
        private async Task<PurchaseOrderMaster?> GetByIdAsyncOld(int id)
        {
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblPurchaseOrderMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.`Id` = @Id;";
            var master = await GetDataSingleAsync<PurchaseOrderMaster>(SqlQuery, new { Id = id });
            if (master == null) return null;

            SqlQuery = @"
SELECT d.*, i.`ItemCode`, i.`ItemName`, u.`Code` AS UnitCode, t.`Name` AS TaxName
FROM `TblPurchaseOrderDetail` d
INNER JOIN `TblItem` i ON d.`ItemId` = i.`ItemId`
INNER JOIN `TblUnit` u ON d.`UnitId` = u.`Id`
INNER JOIN `TblTaxTemplate` t ON d.`TaxId` = t.`Id`
WHERE d.`PurchaseOrderId` = @Id
ORDER BY d.`LineNo` ASC;";
            var details = await GetDataListAsync<PurchaseOrderDetail>(SqlQuery, new { Id = id });
            // The list loaded here replaces whatever Details the master held after mapping.
            master.Details = details.ToList();
            return master;
        }

        /// <summary>
        /// Loads one order in a single round trip that returns four result sets, and returns null
        /// when the id matches no order.
        /// </summary>
        public async Task<PurchaseOrderMaster?> GetByIdAsync(int id)
        {
            // The detail join repeats the master columns on every line row, so this map keeps one
            // master object per id and collects the lines under it.
            var masterDictionary = new Dictionary<int, PurchaseOrderMaster>();

            // Dictionary tracker to bundle alternative item packaging properties
            var itemUnitsMap = new Dictionary<int, List<ItemUnit>>();

            // The column groups in result set 1 must keep the same order as mappedTypes below, and
            // each group must begin with the split column. The ItemUnit join uses both ItemId and
            // UnitId, so each line carries only the pack row for its chosen unit.
            var query = @"
-- RESULT SET 1: Master, Details, and all Lookup References
SELECT
    pm.Id, pm.VchTypeId, pm.VchNo, pm.FullVchNo, pm.VchDateTime, pm.ExpectedDeliveryDate,
    pm.BranchId, pm.VendorId,
    pm.Status, pm.CancelReason, pm.Note, pm.CustomFieldData,
    pm.CurrencyId, pm.ExchangeRate, pm.PayTermId,
    pm.TotalAmount, pm.TotalLineDiscount, pm.DocumentDiscountType,
    pm.DocumentDiscountValue, pm.DocumentDiscountAmount, pm.TotalDiscountAmount,
    pm.TotalAmountAfterDiscount, pm.TotalTaxableAmount, pm.TotalTaxAmount,
    pm.RoundOffAmount, pm.TotalAmountWithTax,
    pm.ProjectId, pm.RefNumber, pm.UserIdAdd, pm.UserIdModify, pm.CreatedAt, pm.UpdatedAt,
    b.Name AS BranchName, p.Code AS ProjectCode, p.Name AS ProjectName,
    v.ClientName AS VendorName, v.ClientCode AS VendorCode, cur.Code AS CurrencyCode,

    -- 2. Client (Vendor)
    v.Id, v.ClientName, v.ClientCode,v.Email,

    -- 3. TenantCurrency
    t_cur.Id, t_cur.CurrencyId, t_cur.ExchangeRate, t_cur.IsBaseCurrency, cur.Code AS CurrencyCode, cur.Name AS CurrencyName, cur.Symbol AS CurrencySymbol,

    -- 4. Project
    p.Id, p.Code, p.Name,

    -- 5. Detail (TrackingMethod columns added for batch UI support)
    pd.Id, pd.PurchaseOrderId, pd.LineNo, pd.ItemId, pd.Description,
    pd.UnitId, pd.TaxId, pd.Qty, pd.Rate, pd.DiscRate,
    pd.LineAmount, pd.LineDiscount, pd.LineAmountAfterDiscount, pd.DocumentDiscountAllocated,
    pd.TotalDiscount, pd.AmountAfterDiscount, pd.LineTaxableAmount, pd.LineTaxAmount, pd.LineAmountWithTax,
    pd.ConvertedQtyToGR, pd.ConvertedQtyToDirectBill,
    i.ItemCode, i.ItemName, i.RegionalName AS ItemRegionalName, t.Name AS TaxName, um.Code UnitCode,

    -- 6. Item
    i.ItemId, i.ItemCode, i.ItemName, i.Description, i.TrackingMethod,
    i.DefaultExpiryDayCount, i.DefaultBestBeforeDayCount, i.DefaultAlertDayCount,

    -- 7. ItemUnit
    u.Id, u.ItemId, u.Pack, u.BaseSellPrice, u.IsBase, 

    -- 8. TaxTemplate
    t.*
FROM TblPurchaseOrderMaster pm
LEFT JOIN TblBranch b ON pm.BranchId = b.Id
LEFT JOIN TblClient v ON pm.VendorId = v.Id
LEFT JOIN TblTenantCurrency t_cur ON pm.CurrencyId = t_cur.CurrencyId
LEFT JOIN TblCurrency cur ON cur.Id = t_cur.CurrencyId
LEFT JOIN TblProject p ON pm.ProjectId = p.Id
LEFT JOIN TblPurchaseOrderDetail pd ON pm.Id = pd.PurchaseOrderId
LEFT JOIN TblItem i ON pd.ItemId = i.ItemId
LEFT JOIN TblUnits um ON pd.UnitId = um.Id
LEFT JOIN TblItemUnit u ON pd.ItemId = u.ItemId AND pd.UnitId = u.UnitId
LEFT JOIN TblTaxTemplate t ON pd.TaxId = t.Id
WHERE pm.Id = @Id
ORDER BY pd.LineNo ASC;

-- RESULT SET 2: available units for items on this PO
SELECT tu.Id, tu.ItemId, tu.UnitId, tu.Pack, tu.IsBase, tu.BaseSellPrice,
u.Code AS UnitCode, u.Name UnitName
FROM TblItemUnit tu
LEFT JOIN TblUnits u ON tu.UnitId = u.Id
WHERE tu.ItemId IN (SELECT ItemId FROM TblPurchaseOrderDetail WHERE PurchaseOrderId = @Id);

-- RESULT SET 3: GoodsReceiptDetail rows sourced from this PO's lines — feeds PurchaseOrderDetail.Received
SELECT
    gd.Id, gd.GoodsReceiptId, gd.LineNo, gd.ItemId, gd.Description,
    gd.UnitId, gd.TaxId, gd.Qty, gd.Rate, gd.DiscRate,
    gd.LineAmount, gd.LineDiscount, gd.LineAmountAfterDiscount, gd.DocumentDiscountAllocated,
    gd.TotalDiscount, gd.AmountAfterDiscount, gd.LineTaxableAmount, gd.LineTaxAmount, gd.LineAmountWithTax,
    gd.SourcePurchaseOrderDetailId, gd.ConvertedQtyToBill,
    i.ItemCode, i.ItemName
FROM `TblGoodsReceiptDetail` gd
INNER JOIN `TblItem` i ON gd.`ItemId` = i.`ItemId`
WHERE gd.`SourcePurchaseOrderDetailId` IN (SELECT `Id` FROM `TblPurchaseOrderDetail` WHERE `PurchaseOrderId` = @Id)
ORDER BY gd.`Id` ASC;

-- RESULT SET 4: BillDetail rows tracing back to this PO's lines, EITHER directly
-- (SourcePurchaseOrderDetailId set) OR via a GoodsReceipt line that itself came
-- from this PO — feeds PurchaseOrderDetail.Billed regardless of which path was used.
SELECT
    bd.Id, bd.BillId, bd.LineNo, bd.ItemId, bd.Description,
    bd.UnitId, bd.TaxId, bd.Qty, bd.Rate, bd.DiscRate,
    bd.LineAmount, bd.LineDiscount, bd.LineAmountAfterDiscount, bd.DocumentDiscountAllocated,
    bd.TotalDiscount, bd.AmountAfterDiscount, bd.LineTaxableAmount, bd.LineTaxAmount, bd.LineAmountWithTax,
    bd.SourcePurchaseOrderDetailId, bd.SourceGoodsReceiptDetailId,
    i.ItemCode, i.ItemName,
    COALESCE(bd.`SourcePurchaseOrderDetailId`, grd.`SourcePurchaseOrderDetailId`) AS TracedPoDetailId
FROM `TblBillDetail` bd
INNER JOIN `TblItem` i ON bd.`ItemId` = i.`ItemId`
LEFT JOIN `TblGoodsReceiptDetail` grd ON bd.`SourceGoodsReceiptDetailId` = grd.`Id`
WHERE COALESCE(bd.`SourcePurchaseOrderDetailId`, grd.`SourcePurchaseOrderDetailId`)
      IN (SELECT `Id` FROM `TblPurchaseOrderDetail` WHERE `PurchaseOrderId` = @Id)
ORDER BY bd.`Id` ASC;";

            // Any failure is rethrown as a plain Exception with the same message and the original
            // as its inner exception.
            try
            {
                using var connection = DapperConnection();
                // Each Read call takes the next result set in turn, so the four reads below must
                // stay in the same order as the SELECTs in the query.
                using var multi = await connection.QueryMultipleAsync(query, new { Id = id });

                // Pipe query results to Dapper mapper matching output column sequence mappings exactly
                var mappedTypes = new[]
                {
                    typeof(PurchaseOrderMaster), typeof(Client), typeof(TenantCurrency), typeof(Project),
                    typeof(PurchaseOrderDetail), typeof(Item), typeof(ItemUnit), typeof(TaxTemplate)
                };

                // The seven splitOn names mark where each of the eight objects begins in the row.
                // The Item group begins at i.ItemId, so its split name is ItemId. Adding or moving
                // an Id column inside a group would shift those boundaries.
                multi.Read<PurchaseOrderMaster>(mappedTypes,
                    objects =>
                    {
                        var m = (PurchaseOrderMaster)objects[0];
                        var v = (Client)objects[1];
                        var c = (TenantCurrency)objects[2];
                        var p = (Project)objects[3];
                        var d = (PurchaseOrderDetail)objects[4];
                        var i = (Item)objects[5];
                        var u = (ItemUnit)objects[6];
                        var t = (TaxTemplate)objects[7];

                        // The first row for an order fills in vendor, currency and project, and
                        // later rows only add lines. Those lookups therefore come from the first
                        // row alone.
                        if (!masterDictionary.TryGetValue(m.Id, out var bundle))
                        {
                            bundle = m;
                            bundle.Details = new List<PurchaseOrderDetail>();
                            bundle.Vendor = v;
                            bundle.Currency = c;
                            bundle.project = p;
                            // Gives the enum member's name as the display text.
                            bundle.StatusName = bundle.Status.ToString(); // Works immediately on strongly typed Enum Properties
                            masterDictionary.Add(bundle.Id, bundle);
                        }

                        // With the LEFT JOIN, an order that has no lines still returns one row
                        // whose detail columns are null. In that case d is null or has Id 0, so no
                        // empty line is added.
                        if (d != null && d.Id > 0)
                        {
                            d.SelectedItem = i;
                            d.SelectedUnit = u;
                            d.SelectedTax = t;
                            bundle.Details.Add(d);
                        }
                        // The list that Read returns is not used. The order is read back from
                        // masterDictionary.
                        return bundle;
                    },
                    splitOn: "Id,Id,Id,Id,ItemId,Id,Id").ToList();

                // Index retrieved sub-records parsed from the second result frame pipeline
                var attachedUnits = await multi.ReadAsync<ItemUnit>();
                // Groups the unit rows by item. For example, rows for item 7 with pack 1, item 7
                // with pack 12 and item 9 with pack 1 give {7: two units, 9: one unit}.
                foreach (var itemUnit in attachedUnits)
                {
                    if (!itemUnitsMap.ContainsKey(itemUnit.ItemId))
                    {
                        itemUnitsMap[itemUnit.ItemId] = new List<ItemUnit>();
                    }
                    itemUnitsMap[itemUnit.ItemId].Add(itemUnit);
                }

                // Goods receipts received, grouped by the originating PO line
                var goodsReceipts = (await multi.ReadAsync<GoodsReceiptDetail>()).ToList();
                // Keeps whole goods receipt lines for each order line rather than a summed
                // quantity. Rows that have no source line id are skipped.
                var receivedByPoDetailId = goodsReceipts
                    .Where(r => r.SourcePurchaseOrderDetailId.HasValue)
                    .GroupBy(r => r.SourcePurchaseOrderDetailId!.Value)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Bills billed, traced back to the originating PO line
                var billTraceRows = (await multi.ReadAsync<BillDetailTraced>()).ToList();
                var billedByPoDetailId = billTraceRows
                    .Where(r => r.TracedPoDetailId > 0)
                    .GroupBy(r => r.TracedPoDetailId)
                    .ToDictionary(g => g.Key, g => g.Cast<BillDetail>().ToList());

                // The query filters on one id, so the map holds at most one order. When it is
                // empty, result is null.
                var result = masterDictionary.Values.FirstOrDefault();
                if (result != null)
                {
                    // Map the extracted packaging lists directly into their corresponding item row configurations
                    foreach (var detailLine in result.Details)
                    {
                        // Lines whose item has no rows in result set 2 keep whatever
                        // AvailableUnits they already had. The same holds for Received and Billed
                        // below.
                        if (itemUnitsMap.TryGetValue(detailLine.ItemId, out var mappedUnits))
                        {
                            detailLine.AvailableUnits = mappedUnits;
                        }

                        if (receivedByPoDetailId.TryGetValue(detailLine.Id, out var received))
                        {
                            detailLine.Received = received;
                        }

                        if (billedByPoDetailId.TryGetValue(detailLine.Id, out var billed))
                        {
                            detailLine.Billed = billed;
                        }
                    }
                }

                return result;
            }

            catch (Exception ex)
            {
                // Wrapping the exception keeps the message and keeps the original exception as the
                // inner one.
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Validation runs before the connection opens and outside the transaction. It may call
        /// GetByIdAsync, which uses its own connection.
        /// </summary>
        public async Task<bool> AddAsync(PurchaseOrderMaster model)
        {
            await ValidateAndOptimizeModelAsync(model);

            using var cn = DapperConnection();

            // BeginTransaction needs an open connection, so a closed one is opened first.
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();

            using var transaction = cn.BeginTransaction();

            try
            {
                // Gives the helper the table and the VchNo column, so the number is worked out on
                // the same connection and transaction as the insert and is committed together with
                // it.
                await AssignVoucherNoAsync<PurchaseOrderMaster, PurchaseOrderDetail>(cn, transaction, model, "TblPurchaseOrderMaster", "VchNo");

                SqlQuery = @"
INSERT INTO `TblPurchaseOrderMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `ExpectedDeliveryDate`, `BranchId`, `VendorId`,
 `Status`, `Note`, `CustomFieldData`, `CurrencyId`, `ExchangeRate`, `PayTermId`,
 `TotalAmount`, `TotalLineDiscount`, `DocumentDiscountType`, `DocumentDiscountValue`, `DocumentDiscountAmount`,
 `TotalDiscountAmount`, `TotalAmountAfterDiscount`, `TotalTaxableAmount`, `TotalTaxAmount`, `RoundOffAmount`, `TotalAmountWithTax`,
 `ProjectId`, `RefNumber`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @ExpectedDeliveryDate, @BranchId, @VendorId,
 @Status, @Note, @CustomFieldData, @CurrencyId, @ExchangeRate, @PayTermId,
 @TotalAmount, @TotalLineDiscount, @DocumentDiscountType, @DocumentDiscountValue, @DocumentDiscountAmount,
 @TotalDiscountAmount, @TotalAmountAfterDiscount, @TotalTaxableAmount, @TotalTaxAmount, @RoundOffAmount, @TotalAmountWithTax,
 @ProjectId, @RefNumber, @UserIdAdd);
SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID in the same batch returns the id generated by this insert on this
                // connection.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, BuildMasterParams(model), transaction: transaction);
                model.Id = newId;

                // Must run after model.Id is set, because SaveDetailsAsync stamps each line with
                // PurchaseOrderId. For a new order no stored lines exist, so every line is
                // inserted.
                await SaveDetailsAsync(cn, transaction, model);

                // Logged on the same transaction, so a rollback also drops the log entry.
                await ActivityLogHelper.LogAsync(cn, transaction, "PurchaseOrder", model.Id, "Created", $"Purchase Order {model.FullVchNo} created for {model.TotalAmountWithTax:N2}.", model.UserIdAdd);

                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                // Rolls back the master, the lines and the log together, then rethrows the wrapped
                // exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks rights first, then updates the master, syncs the lines, recalculates the status
        /// and logs the change, all inside one transaction.
        /// </summary>
        public async Task<bool> UpdateAsync(PurchaseOrderMaster model)
        {
            await ValidateAndOptimizeModelAsync(model);

            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();

            try
            {
                // Read before the UPDATE, so it reflects the stored status from before this save.
                var wasDraft = await ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblPurchaseOrderMaster", model.Id);

                SqlQuery = @"
UPDATE `TblPurchaseOrderMaster` SET
    `VchDateTime` = @VchDateTime, `ExpectedDeliveryDate` = @ExpectedDeliveryDate, `BranchId` = @BranchId, `VendorId` = @VendorId,
    `Status` = @Status, `Note` = @Note, `CustomFieldData` = @CustomFieldData, `CurrencyId` = @CurrencyId,
    `ExchangeRate` = @ExchangeRate, `PayTermId` = @PayTermId,
    `TotalAmount` = @TotalAmount, `TotalLineDiscount` = @TotalLineDiscount, `DocumentDiscountType` = @DocumentDiscountType,
    `DocumentDiscountValue` = @DocumentDiscountValue, `DocumentDiscountAmount` = @DocumentDiscountAmount,
    `TotalDiscountAmount` = @TotalDiscountAmount, `TotalAmountAfterDiscount` = @TotalAmountAfterDiscount,
    `TotalTaxableAmount` = @TotalTaxableAmount, `TotalTaxAmount` = @TotalTaxAmount, `RoundOffAmount` = @RoundOffAmount, `TotalAmountWithTax` = @TotalAmountWithTax,
    `ProjectId` = @ProjectId, `RefNumber` = @RefNumber, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

                // The affected row count becomes the return value.
                var rows = await cn.ExecuteAsync(SqlQuery, BuildMasterParams(model), transaction: transaction);

                await SaveDetailsAsync(cn, transaction, model);

                // Calls the status recalculation with the order id once for each line.
                // GetValueOrDefault passes 0 when UserIdModify is null, although validation has
                // already thrown in that case.
                foreach (var line in model.Details)
                {
                    await RecalculatePoStatusAsync(cn, transaction, model.Id, model.UserIdModify.GetValueOrDefault());
                }

                // Moving from Draft to any other status is logged as creation from a draft. Every
                // other save is logged as a modification.
                if (wasDraft && model.Status != PurchaseOrderStatus.Draft)
                    await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "PurchaseOrder", model.Id, $"Purchase Order {model.FullVchNo}", model.UserIdModify.GetValueOrDefault());
                else
                    await ActivityLogHelper.LogAsync(cn, transaction, "PurchaseOrder", model.Id, "Modified", $"Purchase Order {model.FullVchNo} was modified.", model.UserIdModify.GetValueOrDefault());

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
        /// Checks the cancel right, then sets the status to Cancelled and stores the reason. Only
        /// the master row changes, and this runs without a transaction.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.PurchaseOrder, "purchase orders");

            SqlQuery = @"
UPDATE `TblPurchaseOrderMaster`
SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";

            var rows = await ExecuteAsync(SqlQuery, new { Status = (int)PurchaseOrderStatus.Cancelled, Reason = reason, UserId = userId, Id = id });
            return rows > 0;
        }

        /// <summary>
        /// Brings the stored lines in line with model.Details on the caller's transaction. It
        /// deletes missing lines, updates lines it knows and inserts new ones. A throw here leaves
        /// the caller to roll back.
        /// </summary>
        private async Task SaveDetailsAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, PurchaseOrderMaster model)
        {
            SqlQuery = "SELECT `Id` FROM `TblPurchaseOrderDetail` WHERE `PurchaseOrderId` = @Id;";
            // The order's stored line ids. The set is empty for a new order.
            var existingIds = (await cn.QueryAsync<int>(SqlQuery, new { Id = model.Id }, transaction: transaction)).ToHashSet();

            // Lines with Id 0 are new and are left out. For example, stored {10, 11, 12} and
            // incoming {10, 12} plus a new line give a delete of {11}, updates to 10 and 12, and
            // one insert.
            var incomingIds = model.Details.Where(d => d.Id > 0).Select(d => d.Id).ToHashSet();
            var idsToDelete = existingIds.Except(incomingIds).ToList();

            // A line can be deleted only if nothing has been converted to a goods receipt or a
            // bill from it. All removed lines are checked before any delete runs.
            foreach (var removedId in idsToDelete)
            {
                SqlQuery = "SELECT `ConvertedQtyToGR`, `ConvertedQtyToDirectBill` FROM `TblPurchaseOrderDetail` WHERE `Id` = @Id;";
                var converted = await cn.QuerySingleAsync<(decimal Gr, decimal Bill)>(SqlQuery, new { Id = removedId }, transaction: transaction);
                if (converted.Gr > 0 || converted.Bill > 0)
                    throw new System.InvalidOperationException("Cannot remove a Purchase Order line that already has Goods Receipt or Bill activity against it. Cancel those documents first.");
            }

            if (idsToDelete.Any())
            {
                // Dapper expands the IN @Ids list into one parameter for each id.
                SqlQuery = "DELETE FROM `TblPurchaseOrderDetail` WHERE `Id` IN @Ids;";
                await cn.ExecuteAsync(SqlQuery, new { Ids = idsToDelete }, transaction: transaction);
            }

            // Lines are renumbered from 1 in the order they appear in the model, replacing any
            // incoming LineNo.
            int lineNo = 1;
            foreach (var line in model.Details)
            {
                line.PurchaseOrderId = model.Id;
                line.LineNo = lineNo++;
                // A positive Id that this order does not hold in storage falls to the insert
                // branch and gets a new Id.
                if (line.Id > 0 && existingIds.Contains(line.Id))
                {
                    SqlQuery = "SELECT `ConvertedQtyToGR`, `ConvertedQtyToDirectBill` FROM `TblPurchaseOrderDetail` WHERE `Id` = @Id;";
                    var converted = await cn.QuerySingleAsync<(decimal Gr, decimal Bill)>(SqlQuery, new { Id = line.Id }, transaction: transaction);
                    // Quantity cannot go below what has already been converted. For example, GR 6
                    // plus Bill 2 gives 8, so a new quantity of 7 throws and 8 is accepted.
                    decimal alreadyConverted = converted.Gr + converted.Bill;
                    if (line.Qty < alreadyConverted)
                        throw new System.InvalidOperationException($"Cannot reduce quantity for '{line.ItemName}' below {alreadyConverted:N2} — that much has already been received or billed.");

                    SqlQuery = @"
UPDATE `TblPurchaseOrderDetail` SET
    `LineNo` = @LineNo, `ItemId` = @ItemId, `Description` = @Description, `UnitId` = @UnitId, `TaxId` = @TaxId,
    `Qty` = @Qty, `Rate` = @Rate, `DiscRate` = @DiscRate,
    `LineAmount` = @LineAmount, `LineDiscount` = @LineDiscount, `LineAmountAfterDiscount` = @LineAmountAfterDiscount,
    `DocumentDiscountAllocated` = @DocumentDiscountAllocated, `TotalDiscount` = @TotalDiscount,
    `AmountAfterDiscount` = @AmountAfterDiscount, `LineTaxableAmount` = @LineTaxableAmount,
    `LineTaxAmount` = @LineTaxAmount, `LineAmountWithTax` = @LineAmountWithTax
WHERE `Id` = @Id;";
                    // The line object itself is the parameter source, so its property names must
                    // match the @ names. PurchaseOrderId is not part of the update.
                    await cn.ExecuteAsync(SqlQuery, line, transaction: transaction);
                }
                else
                {
                    SqlQuery = @"
INSERT INTO `TblPurchaseOrderDetail`
(`PurchaseOrderId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `TaxId`, `Qty`, `Rate`, `DiscRate`,
 `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, `DocumentDiscountAllocated`, `TotalDiscount`,
 `AmountAfterDiscount`, `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`)
VALUES
(@PurchaseOrderId, @LineNo, @ItemId, @Description, @UnitId, @TaxId, @Qty, @Rate, @DiscRate,
 @LineAmount, @LineDiscount, @LineAmountAfterDiscount, @DocumentDiscountAllocated, @TotalDiscount,
 @AmountAfterDiscount, @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax);
SELECT LAST_INSERT_ID();";
                    // The new id is written back so the model matches the stored rows after the
                    // save.
                    var newLineId = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction: transaction);
                    line.Id = newLineId;
                }
            }
        }

        /// <summary>
        /// Casts the two enums to int so they are written as integers. Both user ids and Id are
        /// included because the INSERT and the UPDATE each use a different subset.
        /// </summary>
        private object BuildMasterParams(PurchaseOrderMaster m) => new
        {
            m.Id,
            m.VchTypeId,
            m.VchNo,
            m.FullVchNo,
            m.VchDateTime,
            m.ExpectedDeliveryDate,
            m.BranchId,
            m.VendorId,
            Status = (int)m.Status,
            m.Note,
            m.CustomFieldData,
            m.CurrencyId,
            m.ExchangeRate,
            m.PayTermId,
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
        /// Changes the model in place: it checks rights, checks item lines through the base method,
        /// requires a vendor and at least one line with an item and a positive quantity, numbers
        /// the lines and fills in totals. Every failure throws, so it returns true whenever it
        /// returns.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(PurchaseOrderMaster model)
        {
            PurchaseOrderMaster? existingdata = null;
            if (model.Id > 0)
            {
                // Loads the stored order through its own connection, outside any transaction the
                // caller may hold.
                existingdata = await GetByIdAsync(model.Id);
            }
            // An Id below 1 means a new order, which needs only the Create right for UserIdAdd.
            if (model.Id < 1) // New purchase order
            {
                if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.PurchaseOrder, RightType.Create))
                {
                    throw new UnauthorizedAccessException("Not authorised to create purchase orders");
                }
            }
            else
            {
                if (model.UserIdModify == null)
                {
                    throw new ArgumentNullException("Invalid user");
                }

                // AlterAll allows any edit. Without it, the user may still edit their own draft.
                var canModify = await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.PurchaseOrder, RightType.AlterAll);
                if (!canModify)
                    canModify = await CanEditOwnDraftAsync(model.UserIdModify.Value, AppActivity.PurchaseOrder, "TblPurchaseOrderMaster", model.Id);

                if (!canModify)
                {
                    // Without either right, an order created less than 24 hours before UtcNow
                    // needs ModifyOneDay. For example, 10 hours old needs ModifyOneDay and 30
                    // hours old is refused. If the stored order is not found, the else branch
                    // throws.
                    if (existingdata != null && DateTime.UtcNow - existingdata.CreatedAt <= TimeSpan.FromHours(24))
                    {
                        if (!await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.PurchaseOrder, RightType.ModifyOneDay))
                        {
                            throw new UnauthorizedAccessException("Not authorised to modify this purchase order");
                        }
                    }
                    else
                    {
                        throw new UnauthorizedAccessException("Not authorised to modify this purchase order after 24 hours. Modify right is required.");
                    }
                }
            }

            // Gets the stored copy so the base checks can compare the incoming lines with it. This
            // runs before the vendor and line checks below.
            await ValidateAndOptimizeItemBasedTransactionAsync<PurchaseOrderMaster, PurchaseOrderDetail>(model, existingdata);

            if (model.VendorId <= 0)
            {
                throw new InvalidOperationException("Vendor is required.");
            }

            if (!model.Details.Any())
            {
                throw new InvalidOperationException("At least one item line is required.");
            }

            int lineCounter = 1;
            foreach (var line in model.Details)
            {
                if (line.ItemId <= 0)
                {
                    throw new InvalidOperationException("Each line must have an item selected.");
                }
                if (line.Qty <= 0)
                {
                    throw new InvalidOperationException("Line quantity must be greater than zero.");
                }

                line.LineNo = lineCounter++;
            }

            // Preferences are loaded on every validation, and a null result stops the save.
            _preferences = await GetPreferencesAsync();

            if (_preferences == null)
            {
                throw new InvalidOperationException("Fiscal preferences are not configured!, Go to settings and configure first.");
            }

            // Fills in the totals on the model using the loaded preferences. These values later go
            // into BuildMasterParams and the line parameters.
            CalculateTotals(model, _preferences);

            return true;
        }

        /// <summary>
        /// Lists orders only in branches the caller may access, newest voucher number first.
        /// </summary>
        public async Task<IEnumerable<PurchaseOrderMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // Requested branches are limited to the accessible ones. When none are requested, all
            // accessible branches are used. For example, requested {1, 4} with accessible {1, 2,
            // 3} gives {1}.
            var branchIds = filter.BranchIds != null && filter.BranchIds.Any() ? filter.BranchIds.Intersect(accessibleBranchIds).ToList() : accessibleBranchIds;

            // With no branch left, the result is empty and no query runs.
            if (!branchIds.Any())
                return Enumerable.Empty<PurchaseOrderMaster>();

            // A null filter value switches off its condition. The search text matches part of the
            // voucher number or of the vendor name.
            SqlQuery = @"
SELECT m.*, v.`ClientName` AS VendorName, v.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblPurchaseOrderMaster` m
INNER JOIN `TblClient` v ON m.`VendorId` = v.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR v.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";

            // LIMIT is added only when Limit has a value. The parameter is always passed.
            if (filter.Limit.HasValue)
                SqlQuery += " LIMIT @Limit;";
            else
                SqlQuery += ";";

            return await GetDataListAsync<PurchaseOrderMaster>(SqlQuery, new
            {
                BranchIds = branchIds,
                filter.FromDate,
                filter.ToDate,
                filter.Status,
                filter.SearchText,
                filter.Limit
            });
        }

        // BillDetail row extended to carry the traced PO line id for grouping (see RESULT SET 4 above).
        private class BillDetailTraced : BillDetail
        {
            /// <summary>
            /// Filled from the COALESCE alias in result set 4. The WHERE clause there keeps only
            /// rows that resolve to one of this order's lines.
            /// </summary>
            public int TracedPoDetailId { get; set; }
        }
    }
}
