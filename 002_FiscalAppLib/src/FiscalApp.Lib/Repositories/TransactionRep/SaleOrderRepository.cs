/*
 * Reads and writes sales orders, each a master row with numbered detail lines, through Dapper
 * against a MySQL schema (backtick names, LAST_INSERT_ID). The list queries join customer,
 * currency and branch names. GetByIdAsync builds one order from four result sets and attaches
 * available units, delivery note lines and invoice lines to each detail. AddAsync and UpdateAsync
 * first run ValidateAndOptimizeModelAsync (rights, item checks, totals). In one transaction they
 * then write the master, reconcile the details, update the source estimate's converted quantities,
 * the tax log and the activity log, and roll back if any step throws. Each method reassigns the
 * shared SqlQuery property before it uses it.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Sales order repository built on EstimateRepository, so base.GetByIdAsync returns estimates.
    /// This lets conversion and logging read the source estimate of an order.
    /// </summary>
    public class SaleOrderRepository : EstimateRepository, ISaleOrderRepository, ITransactionRepository<SalesOrderMaster>
    {
        /// <summary>
        /// Loaded by ValidateAndOptimizeModelAsync just before CalculateTotals. It holds whichever
        /// preferences the most recent validation fetched.
        /// </summary>
        private Preference _preferences;
        /// <summary>
        /// Every dependency goes straight to the base repository. This class keeps no state of its
        /// own besides the preferences field.
        /// </summary>
        public SaleOrderRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo, IMasterRepository<Unit> unitRepo)
            : base(tenantContext, itemRepo, unitRepo)
        {
        }

        /// <summary>
        /// The inner joins drop any order whose customer, currency or branch row is missing.
        /// Results come newest first by voucher date-time.
        /// </summary>
        public async Task<IEnumerable<SalesOrderMaster>> GetAllAsync()
        {
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblSalesOrderMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
ORDER BY m.`VchDateTime` DESC;";

            return await GetDataListAsync<SalesOrderMaster>(SqlQuery);
        }

        public async Task<IEnumerable<SalesOrderMaster>> GetAllByClientAsync(int ClientId)
        {
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblSalesOrderMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.`CustomerId` = @ClientId
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<SalesOrderMaster>(SqlQuery, new { ClientId });
        }

        /// <summary>
        /// Returns null when no master row has this Id, because result set 1 is then empty and the
        /// dictionary stays empty. Otherwise it returns the order with Details ordered by LineNo
        /// and each line enriched from result sets 2–4.
        /// </summary>
        public async Task<SalesOrderMaster?> GetByIdAsync(int id)
        {
            // Result set 1 repeats the master columns on every detail row. Keying by master Id
            // collapses those rows into one master object that gathers all the lines.
            var masterDictionary = new Dictionary<int, SalesOrderMaster>();
            var itemUnitsMap = new Dictionary<int, List<ItemUnit>>();

            // Four result sets in one round-trip:
            //   1. Master + details + reference tables, mapped per row below.
            //   2. Units available for this SO's items (item-substitution editing).
            //   3. DeliveryNote lines sourced from this SO — feeds back into SalesOrderDetail.Delivered.
            //   4. Invoice lines that trace back to this SO (directly OR via DN) — feeds back into SalesOrderDetail.Invoiced.
            string sql = @"
-- RESULT SET 1: Master, Details, and all Lookup References
SELECT
    -- 1. Master
    sm.Id, sm.VchNo, sm.VchTypeId, sm.FullVchNo, sm.VchDateTime,
    sm.BranchId, sm.CustomerId, sm.SalesManId, sm.SourceEstimateId,
    sm.Status, sm.CancelReason, sm.Note, sm.CustomFieldData,
    sm.CurrencyId, sm.ExchangeRate,
    sm.TotalAmount, sm.TotalLineDiscount, sm.DocumentDiscountType,
    sm.DocumentDiscountValue, sm.DocumentDiscountAmount, sm.TotalDiscountAmount,
    sm.TotalAmountAfterDiscount, sm.TotalTaxableAmount, sm.TotalTaxAmount,
    sm.RoundOffAmount, sm.TotalAmountWithTax,
    sm.ProjectId, sm.RefNumber, sm.UserIdAdd, sm.UserIdModify, sm.CreatedAt, sm.UpdatedAt,
    b.Name AS BranchName, p.Code AS ProjectCode, p.Name AS ProjectName,
    sman.Code AS SalesmanCode, sman.Name AS SalesmanName, c.ClientName AS CustomerName,
    c.ClientCode AS CustomerCode, cur.Code AS CurrencyCode,

    -- 2. Client (Customer)
    c.Id, c.ClientName, c.ClientCode,c.Email,

    -- 3. TenantCurrency
    t_cur.Id, t_cur.CurrencyId, t_cur.ExchangeRate, t_cur.IsBaseCurrency, cur.Code AS CurrencyCode, cur.Name AS CurrencyName, cur.Symbol AS CurrencySymbol,

    -- 4. Project
    p.Id, p.Code, p.Name,

    -- 5. Employee (Salesman)
    sman.Id, sman.Code, sman.Name,

    -- 6. Detail
    sd.Id, sd.SalesOrderId, sd.LineNo, sd.ItemId, sd.Description,
    sd.UnitId, sd.TaxId, sd.Qty, sd.Rate, sd.DiscRate,
    sd.LineAmount, sd.LineDiscount, sd.LineAmountAfterDiscount, sd.DocumentDiscountAllocated,
    sd.TotalDiscount, sd.AmountAfterDiscount, sd.LineTaxableAmount, sd.LineTaxAmount, sd.LineAmountWithTax,
    sd.SourceEstimateDetailId, sd.ConvertedQtyToDN, sd.ConvertedQtyToDirectInvoice,
    i.ItemCode, i.ItemName, i.RegionalName AS ItemRegionalName, t.Name AS TaxName, um.Code AS UnitCode,

    -- 7. Item
    i.ItemId, i.ItemCode, i.ItemName, i.Description, i.TrackingMethod,

    -- 8. ItemUnit
    u.Id, u.ItemId, u.Pack, u.BaseSellPrice, u.IsBase,

    -- 9. TaxTemplate
    t.*
FROM TblSalesOrderMaster sm
LEFT JOIN TblBranch b ON sm.BranchId = b.Id
LEFT JOIN TblClient c ON sm.CustomerId = c.Id
LEFT JOIN TblTenantCurrency t_cur ON sm.CurrencyId = t_cur.CurrencyId
LEFT JOIN TblCurrency cur ON cur.Id = t_cur.CurrencyId
LEFT JOIN TblProject p ON sm.ProjectId = p.Id
LEFT JOIN TblEmployee sman ON sm.SalesManId = sman.Id
LEFT JOIN TblSalesOrderDetail sd ON sm.Id = sd.SalesOrderId
LEFT JOIN TblItem i ON sd.ItemId = i.ItemId
LEFT JOIN TblUnits um ON sd.UnitId = um.Id
LEFT JOIN TblItemUnit u ON sd.ItemId = u.ItemId AND sd.UnitId = u.UnitId
LEFT JOIN TblTaxTemplate t ON sd.TaxId = t.Id
WHERE sm.Id = @Id
ORDER BY sd.LineNo ASC;

-- RESULT SET 2: available units for items on this SO
SELECT tu.Id, tu.ItemId, tu.UnitId, tu.Pack, tu.IsBase, tu.BaseSellPrice,
u.Code AS UnitCode, u.Name UnitName
FROM TblItemUnit tu
LEFT JOIN TblUnits u ON tu.UnitId = u.Id
WHERE tu.ItemId IN (SELECT ItemId FROM TblSalesOrderDetail WHERE SalesOrderId = @Id);

-- RESULT SET 3: DeliveryNoteDetail rows sourced from this SO's lines — feeds SalesOrderDetail.Delivered
SELECT
    dd.Id, dd.DeliveryNoteId, dd.LineNo, dd.ItemId, dd.Description,
    dd.UnitId, dd.TaxId, dd.Qty, dd.Rate, dd.DiscRate,
    dd.LineAmount, dd.LineDiscount, dd.LineAmountAfterDiscount, dd.DocumentDiscountAllocated,
    dd.TotalDiscount, dd.AmountAfterDiscount, dd.LineTaxableAmount, dd.LineTaxAmount, dd.LineAmountWithTax,
    dd.SourceSalesOrderDetailId, dd.SourceInvoiceDetailId, dd.ConvertedQtyToInvoice,
    i.ItemCode, i.ItemName
FROM `TblDeliveryNoteDetail` dd
INNER JOIN `TblItem` i ON dd.`ItemId` = i.`ItemId`
WHERE dd.`SourceSalesOrderDetailId` IN (SELECT `Id` FROM `TblSalesOrderDetail` WHERE `SalesOrderId` = @Id)
ORDER BY dd.`Id` ASC;

-- RESULT SET 4: InvoiceDetail rows tracing back to this SO's lines, EITHER directly
-- (SourceSalesOrderDetailId set) OR via a DeliveryNote line that itself came from
-- this SO — feeds SalesOrderDetail.Invoiced regardless of which path was used.
SELECT
    id.Id, id.InvoiceId, id.LineNo, id.ItemId, id.Description,
    id.UnitId, id.TaxId, id.Qty, id.Rate, id.DiscRate,
    id.LineAmount, id.LineDiscount, id.LineAmountAfterDiscount, id.DocumentDiscountAllocated,
    id.TotalDiscount, id.AmountAfterDiscount, id.LineTaxableAmount, id.LineTaxAmount, id.LineAmountWithTax,
    id.SourceSalesOrderDetailId, id.SourceDeliveryNoteDetailId,
    i.ItemCode, i.ItemName,
    COALESCE(id.`SourceSalesOrderDetailId`, dnd.`SourceSalesOrderDetailId`) AS TracedSoDetailId
FROM `TblInvoiceDetail` id
INNER JOIN `TblItem` i ON id.`ItemId` = i.`ItemId`
LEFT JOIN `TblDeliveryNoteDetail` dnd ON id.`SourceDeliveryNoteDetailId` = dnd.`Id`
WHERE COALESCE(id.`SourceSalesOrderDetailId`, dnd.`SourceSalesOrderDetailId`)
      IN (SELECT `Id` FROM `TblSalesOrderDetail` WHERE `SalesOrderId` = @Id)
ORDER BY id.`Id` ASC;";

            try
            {
                using var connection = DapperConnection();
                // Dapper's grid reader hands back result sets strictly in SELECT order. The Read
                // and ReadAsync calls below must therefore stay in the same sequence as the four
                // queries.
                using var multi = await connection.QueryMultipleAsync(sql, new { Id = id });

                // RESULT SET 1
                var types = new[]
                {
                    typeof(SalesOrderMaster), typeof(Client), typeof(TenantCurrency), typeof(Project), typeof(Employee),
                    typeof(SalesOrderDetail), typeof(Item), typeof(ItemUnit), typeof(TaxTemplate)
                };
                // Each row is cut into nine objects at the split columns, in the order listed. A
                // split on "Id" starts the next type, but the Item group starts at i.ItemId,
                // because that is TblItem's key column. Adding or moving a column group in the
                // SELECT means changing both the types array and splitOn to match.
                multi.Read<SalesOrderMaster>(types, objects =>
                {
                    var existing = (SalesOrderMaster)objects[0];
                    var customer = (Client)objects[1];
                    var tc = (TenantCurrency)objects[2];
                    var project = (Project)objects[3];
                    var salesman = (Employee)objects[4];
                    var detail = (SalesOrderDetail)objects[5];
                    // Item, unit and tax come from left joins, so a line whose item, unit or tax
                    // is missing can map to null. The casts are nullable for that reason.
                    var item = (Item?)objects[6];
                    var unit = (ItemUnit?)objects[7];
                    var tax = (TaxTemplate?)objects[8];

                    // Only the first row for a master Id sets its reference objects and an empty
                    // Details list. Later rows reuse that instance and only add their detail.
                    if (!masterDictionary.TryGetValue(existing.Id, out var currentMaster))
                    {
                        currentMaster = existing;
                        currentMaster.Details = new List<SalesOrderDetail>();
                        currentMaster.Client = customer;
                        currentMaster.Currency = tc;
                        currentMaster.project = project;
                        currentMaster.Salesman = salesman;
                        // StatusName is the enum member name of Status, filled here because it is
                        // not a database column.
                        currentMaster.StatusName = currentMaster.Status.ToString();
                        masterDictionary.Add(currentMaster.Id, currentMaster);
                    }
                    // An order with no lines still yields one row from the left join, with the
                    // detail columns empty. The detail check keeps that row from adding a blank
                    // line, so Details ends up empty.
                    if (detail != null && detail.Id > 0)
                    {
                        detail.SelectedItem = item;
                        detail.SelectedUnit = unit;
                        detail.SelectedTax = tax;
                        currentMaster.Details.Add(detail);
                    }
                    // The mapped masters collected by ToList are discarded; the result comes from
                    // masterDictionary.
                    return currentMaster;
                },
                    splitOn: "Id,Id,Id,Id,Id,ItemId,Id,Id").ToList();

                // RESULT SET 2
                foreach (var iu in (await multi.ReadAsync<ItemUnit>()))
                {
                    // Groups every unit defined for each item on the order. A line can then offer
                    // all units of its item, not only the one it currently uses.
                    if (!itemUnitsMap.ContainsKey(iu.ItemId)) itemUnitsMap[iu.ItemId] = new List<ItemUnit>();
                    itemUnitsMap[iu.ItemId].Add(iu);
                }

                // RESULT SET 3
                var deliveredLines = (await multi.ReadAsync<DeliveryNoteDetail>()).ToList();
                // Groups delivery note lines under the sales order line they came from. HasValue
                // only unwraps the nullable key, since the SQL already limits rows to this order's
                // lines.
                var deliveredBySoDetailId = deliveredLines
                    .Where(r => r.SourceSalesOrderDetailId.HasValue)
                    .GroupBy(r => r.SourceSalesOrderDetailId!.Value)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // RESULT SET 4 — InvoiceDetail rows carrying the traced SO-detail Id.
                var invoicedTraced = (await multi.ReadAsync<InvoiceDetailTraced>()).ToList();
                var invoicedBySoDetailId = invoicedTraced
                    .Where(r => r.TracedSoDetailId > 0)
                    .GroupBy(r => r.TracedSoDetailId)
                    .ToDictionary(g => g.Key, g => g.Cast<InvoiceDetail>().ToList());

                // ---- Stitch sibling reads onto each SalesOrderDetail ----
                var master = masterDictionary.Values.FirstOrDefault();
                if (master != null)
                {
                    foreach (var line in master.Details)
                    {
                        // A line with no entry in a map keeps the default value of that property.
                        if (itemUnitsMap.TryGetValue(line.ItemId, out var units))
                            line.AvailableUnits = units;

                        if (deliveredBySoDetailId.TryGetValue(line.Id, out var dl))
                            line.Delivered = dl;

                        if (invoicedBySoDetailId.TryGetValue(line.Id, out var il))
                            line.Invoiced = il;
                    }
                }

                return master;

            }
            catch (Exception ex) { throw new Exception(ex.Message, ex); }
        }
        /// <summary>
        /// Validation runs before the connection opens, so a rejected model causes no writes. It
        /// also sets VchTypeId and the totals that the insert stores.
        /// </summary>
        public async Task<bool> AddAsync(SalesOrderMaster model)
        {
            // 1. Initial Validation
            await ValidateAndOptimizeModelAsync(model);
            using var cn = DapperConnection();
            // BeginTransaction needs an open connection, so a closed one is opened explicitly.
            if (cn.State == ConnectionState.Closed) cn.Open();

            using var transaction = cn.BeginTransaction();
            try
            {
                // 2. Assign Document No
                await AssignVoucherNoAsync(cn, transaction, model, "TblSalesOrderMaster", "VchNo");

                // 3. Insert Master
                SqlQuery = @"
INSERT INTO `TblSalesOrderMaster`
(`VchNo`, `VchTypeId`, `FullVchNo`, `VchDateTime`,ExpectedDeliveryDate, `BranchId`, `CustomerId`,
 SalesManId,ProjectId,SourceEstimateId , `Status`,CancelReason,
 `Note`,`RefNumber`, `CustomFieldData`, `CurrencyId`, `ExchangeRate`,PayTermId ,
 TotalAmount,TotalLineDiscount,DocumentDiscountType,DocumentDiscountValue,
 DocumentDiscountAmount,TotalDiscountAmount,TotalAmountAfterDiscount,TotalTaxableAmount,TotalTaxAmount,
 RoundOffAmount,TotalAmountWithTax,
 `UserIdAdd`, `UserIdModify`)
VALUES
(@VchNo, @VchTypeId, @FullVchNo, @VchDateTime,@ExpectedDeliveryDate,  @BranchId, @CustomerId,
 @SalesManId,@ProjectId,@SourceEstimateId , @Status,@CancelReason,
 @Note,@RefNumber, @CustomFieldData, @CurrencyId, @ExchangeRate,@PayTermId ,
 @TotalAmount,@TotalLineDiscount,@DocumentDiscountType,@DocumentDiscountValue,
 @DocumentDiscountAmount,@TotalDiscountAmount,@TotalAmountAfterDiscount,@TotalTaxableAmount,@TotalTaxAmount,
 @RoundOffAmount,@TotalAmountWithTax,
 @UserIdAdd, @UserIdModify);
SELECT LAST_INSERT_ID();";
                // LAST_INSERT_ID in the same batch returns the new auto-increment key. Storing it
                // on model.Id is required: SaveDetailsAsync uses it as SalesOrderId, and logging
                // and conversion refer to it.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, BuildMasterParams(model), transaction);
                model.Id = newId;

                // 4. Save Details
                await SaveDetailsAsync(cn, transaction, model);


                // 6. Sync TblTransactionTaxLog
                await SaveTransactionTaxLogAsync(cn, transaction, model);

                // 6B. TBLCONVERTION — conversion data
                await UpdateConvertionAsync(cn, transaction, model);

                // An order made from an estimate gets two log entries, one on each document. Any
                // other order gets a single "Created" entry with its total. If the estimate cannot
                // be read, no entry is written at all.
                if (model.SourceEstimateId != null && model.SourceEstimateId > 0)
                {
                    var sourceEstimate = await base.GetByIdAsync(model.SourceEstimateId.Value);
                    if (sourceEstimate != null)
                    {
                        await ActivityLogHelper.LogAsync(cn, transaction, "Estimate", sourceEstimate.Id, "ConvertedToSalesOrder",
                            $"Converted to Sales Order {model.FullVchNo}.", model.UserIdAdd);
                        await ActivityLogHelper.LogAsync(cn, transaction, "SalesOrder", model.Id, "CreatedFromEstimate",
                            $"Created from Estimate {sourceEstimate.FullVchNo}.", model.UserIdAdd);
                    }
                }
                else
                {
                    await ActivityLogHelper.LogAsync(cn, transaction, "SalesOrder", model.Id, "Created",
                        $"Sales Order {model.FullVchNo} created for {model.TotalAmountWithTax:N2}.", model.UserIdAdd);
                }

                transaction.Commit();
                // Reports success only when the database returned a positive key.
                return newId > 0;
            }
            catch (Exception ex)
            {
                // Any failure in numbering, inserts, conversion checks or logging undoes the whole
                // order.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// The draft check runs first, with whether the incoming status is Draft. Validation then
        /// reloads the stored order for the rights checks and recalculates totals, all before the
        /// transaction starts.
        /// </summary>
        public async Task<bool> UpdateAsync(SalesOrderMaster model)
        {
            await EnsureDraftSaveAllowedAsync("TblSalesOrderMaster", model.Id, model.Status == SalesOrderStatus.Draft, "sales order");
            await ValidateAndOptimizeModelAsync(model);
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();

            using var transaction = cn.BeginTransaction();
            try
            {
                // Read before the master UPDATE so it reflects the stored status, not the incoming
                // one. The final log entry depends on it.
                var wasDraft = await ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblSalesOrderMaster", model.Id);
                // 1. Update Master
                SqlQuery = @"
UPDATE `TblSalesOrderMaster` SET
    `VchDateTime` = @VchDateTime, `ExpectedDeliveryDate` = @ExpectedDeliveryDate, `BranchId` = @BranchId, `CustomerId` = @CustomerId,
    SalesManId=@SalesManId,ProjectId=@ProjectId,SourceEstimateId = @SourceEstimateId ,CancelReason=@CancelReason,
    PayTermId =@PayTermId ,
    `Status` = @Status, `Note` = @Note,`RefNumber`= @RefNumber, `CustomFieldData` = @CustomFieldData,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    TotalAmount=@TotalAmount,TotalLineDiscount=@TotalLineDiscount,DocumentDiscountType=@DocumentDiscountType,DocumentDiscountValue=@DocumentDiscountValue,
 DocumentDiscountAmount=@DocumentDiscountAmount,TotalDiscountAmount=@TotalDiscountAmount,
TotalAmountAfterDiscount=@TotalAmountAfterDiscount,
TotalTaxableAmount=@TotalTaxableAmount,
TotalTaxAmount=@TotalTaxAmount,
 RoundOffAmount=@RoundOffAmount,TotalAmountWithTax=@TotalAmountWithTax,
    `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

                // The affected-row count becomes the method's result. Detail and conversion work
                // still runs even when it is zero.
                var rows = await cn.ExecuteAsync(SqlQuery, BuildMasterParams(model), transaction);

                // 2. Save Details
                SqlQuery = "SELECT DISTINCT `SourceEstimateDetailId` FROM `TblSalesOrderDetail` WHERE `SalesOrderId` = @Id AND `SourceEstimateDetailId` IS NOT NULL;";
                // Captured before SaveDetailsAsync, which may delete lines or point them
                // elsewhere. Estimate lines that lost their last SO line would otherwise never be
                // recalculated.
                var priorEstimateDetailIds = (await cn.QueryAsync<int>(SqlQuery, new { model.Id }, transaction)).ToList();
                await SaveDetailsAsync(cn, transaction, model);

                // 3. Recalculate converted quantities on the source estimate lines
                var estimateDetailIds = priorEstimateDetailIds
                    .Union(model.Details.Where(d => d.SourceEstimateDetailId > 0).Select(d => d.SourceEstimateDetailId!.Value))
                    .ToList();
                if (estimateDetailIds.Any())
                {
                    // ConvertedQty is rebuilt as the sum over every sales order line that points
                    // at the estimate line, across all orders. Dapper expands IN @Ids into one
                    // parameter per Id.
                    SqlQuery = @"
UPDATE `TblEstimateDetail` ed
SET ed.`ConvertedQty` = (
    SELECT COALESCE(SUM(sd.`Qty`), 0)
    FROM `TblSalesOrderDetail` sd
    WHERE sd.`SourceEstimateDetailId` = ed.`Id`
)
WHERE ed.`Id` IN @Ids;";
                    await cn.ExecuteAsync(SqlQuery, new { Ids = estimateDetailIds }, transaction);
                }

                // 4. Recalculate SO status from current linked progress
                foreach (var line in model.Details)
                    await RecalculateSoStatusAsync(cn, transaction, model.Id, model.UserIdModify ?? model.UserIdAdd);

                // 5. Sync TblTransactionTaxLog
                await SaveTransactionTaxLogAsync(cn, transaction, model);

                // Only the change from a stored draft to a non-draft status is logged as creation
                // from draft. Every other save is logged as a modification.
                if (wasDraft && model.Status != SalesOrderStatus.Draft)
                {
                    await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "SalesOrder", model.Id,
                        $"Sales Order {model.FullVchNo}", model.UserIdModify.GetValueOrDefault());
                }
                else
                {
                    await ActivityLogHelper.LogAsync(cn, transaction, "SalesOrder", model.Id, "Modified",
                        $"Sales Order {model.FullVchNo} was modified.", model.UserIdModify.GetValueOrDefault());
                }

                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        private async Task SaveDetailsAsync(IDbConnection cn, IDbTransaction transaction, SalesOrderMaster model)
        {
            // Fetch existing detail IDs from DB
            SqlQuery = "SELECT `Id` FROM `TblSalesOrderDetail` WHERE `SalesOrderId` = @Id;";
            // A set of this order's stored line Ids. Only lines in it are updated; every other
            // model line is inserted.
            var existingIds = (await cn.QueryAsync<int>(SqlQuery, new { model.Id }, transaction)).ToHashSet();

            // Detail IDs present in the incoming model
            var incomingIds = model.Details
                .Where(d => d.Id > 0)
                .Select(d => d.Id)
                .ToHashSet();

            // Delete detail lines that were removed from the document — but only
            // those with no downstream progress (DN/Invoice conversions).
            var idsToDelete = existingIds.Except(incomingIds).ToList();
            // Every doomed line is checked before any delete runs. One line with delivery or
            // invoice quantity throws, removes nothing, and makes the caller roll back.
            foreach (var id in idsToDelete)
            {
                SqlQuery = "SELECT `ConvertedQtyToDN`, `ConvertedQtyToDirectInvoice` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                // QuerySingleAsync requires exactly one row. The Ids come from the stored set read
                // in this same transaction, so each has its row.
                var (convertedToDn, convertedToDirect) = await cn.QuerySingleAsync<(decimal ConvertedQtyToDN, decimal ConvertedQtyToDirectInvoice)>(SqlQuery, new { Id = id }, transaction);
                if (convertedToDn > 0 || convertedToDirect > 0)
                    throw new InvalidOperationException($"Cannot remove a Sales Order line that already has Delivery Note or Invoice activity against it.");
            }
            if (idsToDelete.Any())
            {
                SqlQuery = "DELETE FROM `TblSalesOrderDetail` WHERE `Id` IN @Ids;";
                await cn.ExecuteAsync(SqlQuery, new { Ids = idsToDelete }, transaction);
            }

            // Insert or Update each line item
            int lineNo = 1;
            foreach (var line in model.Details)
            {
                line.SalesOrderId = model.Id;
                line.LineNo = lineNo++;

                // A positive Id that does not belong to this order is not updated. It falls to the
                // insert branch and receives a fresh Id.
                if (line.Id > 0 && existingIds.Contains(line.Id))
                {
                    // UPDATE existing line — guarded against shrinking below
                    // what has already been Delivered/Invoiced (sum of both
                    // ConvertedQty columns). Rate/value edits are always allowed.
                    SqlQuery = "SELECT `ConvertedQtyToDN`, `ConvertedQtyToDirectInvoice` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                    var (convertedToDn, convertedToDirect) = await cn.QuerySingleAsync<(decimal ConvertedQtyToDN, decimal ConvertedQtyToDirectInvoice)>(SqlQuery, new { line.Id }, transaction);
                    // Example: ConvertedQtyToDN 3 and ConvertedQtyToDirectInvoice 2 give 5. Qty 4
                    // throws, while Qty 5 or more is saved.
                    var convertedQty = convertedToDn + convertedToDirect;
                    if (line.Qty < convertedQty)
                        throw new InvalidOperationException($"Cannot reduce quantity for '{line.ItemName}' below {convertedQty:N2} — already delivered or invoiced.");

                    SqlQuery = @"
UPDATE `TblSalesOrderDetail` SET
    `LineNo` = @LineNo, `ItemId` = @ItemId, `Description` = @Description, `UnitId` = @UnitId, `TaxId` = @TaxId,
    `Qty` = @Qty, `Rate` = @Rate, `DiscRate` = @DiscRate,
    `LineAmount` = @LineAmount, `LineDiscount` = @LineDiscount, `LineAmountAfterDiscount` = @LineAmountAfterDiscount,
    `DocumentDiscountAllocated` = @DocumentDiscountAllocated, `TotalDiscount` = @TotalDiscount,
    `AmountAfterDiscount` = @AmountAfterDiscount, `LineTaxableAmount` = @LineTaxableAmount,
    `LineTaxAmount` = @LineTaxAmount, `LineAmountWithTax` = @LineAmountWithTax,
    `SourceEstimateDetailId` = @SourceEstimateDetailId
WHERE `Id` = @Id;";
                    // The line object itself is the parameter source, with @names bound to its
                    // properties. SalesOrderId and the converted-quantity columns are not in the
                    // SET list, so they stay unchanged.
                    await cn.ExecuteAsync(SqlQuery, line, transaction);
                }
                else
                {
                    SqlQuery = @"
INSERT INTO `TblSalesOrderDetail`
(`SalesOrderId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `TaxId`, `Qty`, `Rate`, `DiscRate`,
 `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, `DocumentDiscountAllocated`, `TotalDiscount`,
 `AmountAfterDiscount`, `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`, `SourceEstimateDetailId`)
VALUES
(@SalesOrderId, @LineNo, @ItemId, @Description, @UnitId, @TaxId, @Qty, @Rate, @DiscRate,
 @LineAmount, @LineDiscount, @LineAmountAfterDiscount, @DocumentDiscountAllocated, @TotalDiscount,
 @AmountAfterDiscount, @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax, @SourceEstimateDetailId);
SELECT LAST_INSERT_ID();";

                    // The new key is written back so later steps in the transaction can see the
                    // line by its Id, such as the tax log.
                    int newLineId = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);
                    line.Id = newLineId;
                }
            }
        }

        /// <summary>
        /// Shared by the master INSERT and UPDATE. Status and DocumentDiscountType are cast to int
        /// so the enums are stored as their numeric values.
        /// </summary>
        private object BuildMasterParams(SalesOrderMaster m) => new
        {
            m.Id,
            m.VchNo,
            m.VchTypeId,
            m.FullVchNo,
            m.VchDateTime,
            m.ExpectedDeliveryDate,
            m.BranchId,
            m.CustomerId,
            m.SalesManId,
            m.ProjectId,
            m.SourceEstimateId,
            m.RefNumber,
            Status = (int)m.Status,
            m.CancelReason,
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
            m.UserIdAdd,
            m.UserIdModify
        };

        /// <summary>
        /// Runs in this order: null check, fixed voucher type, customer required, load the stored
        /// order for edits, check rights, check items, load preferences, recalculate totals. It
        /// either returns true or throws.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(SalesOrderMaster model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            // Every sales order gets this voucher type, whatever the caller sent.
            model.VchTypeId = 35; 

            if (model.CustomerId <= 0) throw new InvalidOperationException("Customer is required.");
            SalesOrderMaster? existingData = null;
            if (model.Id > 0)
            {
                // Returns null for an Id that is not stored. An edit without the Edit right or
                // own-draft permission then fails at the 24-hour check.
                existingData = await GetByIdAsync(model.Id);
            }
           
            //User:Right Check
            if (model.Id < 1)
            {
                if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.SalesOrder, RightType.Add))
                    throw new UnauthorizedAccessException("Not authorised to create sale orders");
            }
            else
            {
                if (model.UserIdModify == null) throw new ArgumentNullException("Invalid user");
                var isAuthorized = await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.SalesOrder, RightType.Edit);
                if (!isAuthorized) isAuthorized = await CanEditOwnDraftAsync(model.UserIdModify.Value, AppActivity.SalesOrder, "TblSalesOrderMaster", model.Id);
                if (!isAuthorized)
                {
                    // Example: an order created 10 hours before now asks for the ModifyOneDay
                    // right. One created 30 hours before is refused outright without Edit.
                    if (existingData != null && ((DateTime.UtcNow - existingData.CreatedAt) <= TimeSpan.FromHours(24)))
                    {
                        if (!await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.SalesOrder, RightType.ModifyOneDay))
                            throw new UnauthorizedAccessException("Not authorised to modify this sale order");
                    }
                    else
                    {
                        throw new UnauthorizedAccessException("Not authorised to modify this sale order after 24 hours. Modify right is required.");
                    }
                }
            }

            // Receives the stored order, or null for new ones, so item checks can compare the
            // incoming lines against what was saved.
            await ValidateAndOptimizeItemBasedTransactionAsync(model, existingData);
            //CHECK FISCAL AND DEFAULT SETTINGS AND RECALCULATE ALL
            _preferences = await GetPreferencesAsync();
            if (_preferences == null)
            {
                throw new InvalidOperationException("Fiscal preferences are not configured!, Go to settings and configure first.");
            }
            // Fills the master and line totals that BuildMasterParams and the detail SQL later
            // write.
            CalculateTotals(model, _preferences);
            return true;
        }

        /// <summary>
        /// Returns 0 when no estimate lines were selected or none still have open quantity.
        /// Otherwise it returns the new order's Id. Totals are not set here; AddAsync's validation
        /// computes them.
        /// </summary>
        public async Task<int> ConvertFromEstimateAsync(ConvertEstimateToSalesOrderRequest request)
        {
            if (request.EstimateDetailIds == null || !request.EstimateDetailIds.Any()) return 0;

            var estimate = await base.GetByIdAsync(request.EstimateId);
            if (estimate == null) throw new ArgumentNullException(nameof(request.EstimateId), "Source Estimate is Invalid!");

            // Selected estimate lines still open, copied at their remaining quantity.
            var lines = estimate.Details
                .Where(d => d.Id.HasValue && request.EstimateDetailIds.Contains(d.Id.Value) && d.Qty - d.ConvertedQty > 0)
                .Select(d => new SalesOrderDetail
                {
                    ItemId = d.ItemId,
                    Description = d.Description,
                    UnitId = d.UnitId,
                    TaxId = d.TaxId,
                    Qty = d.Qty - d.ConvertedQty,
                    Rate = d.Rate,
                    DiscRate = d.DiscRate,
                    SourceEstimateDetailId = d.Id,
                    ItemName = d.ItemName
                })
                .ToList();
            if (!lines.Any()) return 0;

            var model = new SalesOrderMaster
            {
                VchDateTime = request.VchDateTime,
                BranchId = estimate.BranchId,
                CustomerId = estimate.CustomerId,
                SalesManId = estimate.SalesManId,
                ProjectId = estimate.ProjectId,
                SourceEstimateId = estimate.Id,
                Status = SalesOrderStatus.Open,
                Note = estimate.Note,
                RefNumber = estimate.RefNumber,
                CustomFieldData = estimate.CustomFieldData,
                CurrencyId = estimate.CurrencyId,
                ExchangeRate = estimate.ExchangeRate,
                DocumentDiscountType = estimate.DocumentDiscountType,
                DocumentDiscountValue = estimate.DocumentDiscountValue,
                UserIdAdd = request.UserId,
                Details = lines
            };

            // AddAsync sets model.Id. Any validation or conversion failure throws from here rather
            // than returning 0.
            await AddAsync(model);
            return model.Id;
        }

        /// <summary>
        /// Called only from AddAsync, after the lines are inserted. Only orders with a source
        /// estimate are checked and updated.
        /// </summary>
        private async Task UpdateConvertionAsync(IDbConnection cn,IDbTransaction trans,SalesOrderMaster model)
        {
            if (model.SourceEstimateId != null && model.SourceEstimateId > 0)
            {
                var estimate = await base.GetByIdAsync(model.SourceEstimateId.Value);
                if (estimate == null) throw new ArgumentNullException(nameof(model.SourceEstimateId), "Source Estimate is Invalid!");

                // Only the date parts are compared. A voucher dated on the expiry day passes, and
                // one dated the next day throws.
                if (model.VchDateTime.Date > estimate.ExpiryDate.Date)
                    throw new Exception($"The source Estimate expired on {estimate.ExpiryDate:dd/MM/yyyy}!");

                if (estimate.Status == EstimateStatus.Declined)
                    throw new Exception("Unable to make a sales order against a declined estimate!");

                // Update converted quantities for matching items
                foreach (var soLine in model.Details)
                {
                    // Each linked line sets its estimate line's ConvertedQty to the quantity held
                    // by other orders plus this line's quantity. For example, 4 on other orders
                    // plus 3 here gives 7.
                    if (soLine.SourceEstimateDetailId != null && soLine.SourceEstimateDetailId > 0)
                    {
                        soLine.SourceEstimateDetailId = soLine.SourceEstimateDetailId.Value;

                        string sql = @"
                    UPDATE TblEstimateDetail 
                    SET ConvertedQty = (
                        SELECT COALESCE(SUM(Qty), 0) 
                        FROM TblSalesOrderDetail 
                        WHERE SourceEstimateDetailId = @SourceDetailId 
                          AND SalesOrderId != @CurrentOrderId
                    ) + @CurrentLineQty 
                    WHERE Id = @SourceDetailId";

                        await cn.ExecuteAsync(sql, new
                        {
                            SourceDetailId = soLine.SourceEstimateDetailId,
                            CurrentOrderId = model.Id,
                            CurrentLineQty = soLine.Qty
                        }, trans);
                    }
                }
            }
        }
        /// <summary>
        /// When the filter names branches, only those the user can access are kept. Otherwise every
        /// accessible branch is used. For example, requested {1,4} with accessible {1,2,3} gives
        /// {1}, and requested {5} gives an empty list.
        /// </summary>
        Task<IEnumerable<SalesOrderMaster>> ITransactionRepository<SalesOrderMaster>.GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            var effective = (filter.BranchIds != null && filter.BranchIds.Any())
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;
            return GetFilteredInternalAsync(filter, effective);
        }
        private async Task<IEnumerable<SalesOrderMaster>> GetFilteredInternalAsync(TransactionListFilter filter, List<int> effectiveBranchIds)
        {
            // An empty branch list returns an empty result without a query. It also avoids binding
            // an empty IN list.
            if (!effectiveBranchIds.Any())
                return Enumerable.Empty<SalesOrderMaster>();

            // Each optional filter passes when its parameter is null. SearchText matches any part
            // of the voucher number or the customer name.
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblSalesOrderMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR c.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";

            // LIMIT is added only when a limit is given, so unbounded lists stay unbounded.
            if (filter.Limit.HasValue)
            {
                SqlQuery += " LIMIT @Limit;";
            }
            else
            {
                SqlQuery += ";";
            }

            var result = await GetDataListAsync<SalesOrderMaster>(SqlQuery, new
            {
                BranchIds = effectiveBranchIds,
                FromDate = filter.FromDate,
                ToDate = filter.ToDate,
                Status = filter.Status,
                SearchText = filter.SearchText,
                Limit = filter.Limit
            });

            return result;
        }

        // Local scratch class — extends InvoiceDetail with a traced SO-detail Id surfaced by the SELECT's COALESCE.
        private sealed class InvoiceDetailTraced : InvoiceDetail
        {
            /// <summary>
            /// Receives the TracedSoDetailId alias that COALESCE produces in result set 4.
            /// GetByIdAsync groups invoice lines by it and skips non-positive values.
            /// </summary>
            public int TracedSoDetailId { get; set; }
        }

    }

}
