/*
 * Persists delivery notes with Dapper and keeps stock, cost-of-goods journals and source Sales
 * Order lines in step with each note's status. Add, update and cancel each validate first, then do
 * all writes in one database transaction that is rolled back on any error. Inside it, master and
 * detail rows are saved first. Stock-out and COGS posting follow for every status except Draft and
 * Cancelled, and linked Sales Order lines are resynced last. Lines already tied to an Invoice line
 * are stored but never move stock or post COGS. The `_preferences` field is filled during
 * validation and read later by stock posting, so validation must come first.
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
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Repository for delivery notes. It builds on the item-transaction base for voucher numbering,
    /// stock ledger, journal, rights and Sales Order helpers.
    /// </summary>
    public class DeliveryNoteRepository : ItemTransactionRepoBase, IDeliveryNoteRepository, ITransactionRepository<DeliveryNoteMaster>
    {
        /// <summary>
        /// Set by ValidateAndOptimizeModelAsync and passed, null-forgiven, to the stock posting
        /// helpers. Add and Update rely on validation running first in the same call. The value
        /// stays on the instance between calls.
        /// </summary>
        private Preference? _preferences;

        /// <summary>
        /// Hands the tenant context and the item and unit repositories to the base class; this
        /// class keeps no state of its own beyond `_preferences`.
        /// </summary>
        public DeliveryNoteRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo, IMasterRepository<Unit> unitRepo)
            : base(tenantContext, itemRepo, unitRepo)
        {
        }

        #region GetAll - List screen

        /// <summary>
        /// List-screen query returning notes newest first by voucher date. The INNER JOINs mean a
        /// note whose customer, currency, branch or warehouse row is missing is left out of the
        /// list.
        /// </summary>
        public async Task<IEnumerable<DeliveryNoteMaster>> GetAllAsync()
        {
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, w.`Name` AS WarehouseName
FROM `TblDeliveryNoteMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON m.`WarehouseId` = w.`Id`
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<DeliveryNoteMaster>(SqlQuery);
        }

        #endregion

        #region GetById - for Editing Voucher

        /// <summary>
        /// Loads one note with its lines, lookups, unit choices, consumed batches and linked
        /// invoice lines from a single four-result-set query. Returns null when no master row
        /// matches the id.
        /// </summary>
        public async Task<DeliveryNoteMaster?> GetByIdAsync(int id)
        {
            // Each detail row repeats the master columns, so this map keeps one master instance
            // per Id and lets every row append its line to it.
            var masterDictionary = new Dictionary<int, DeliveryNoteMaster>();
            // Groups result set 2 by ItemId so each line can be given all units defined for its
            // item.
            var itemUnitsMap = new Dictionary<int, List<ItemUnit>>();

            // Result sets must be read in this order (1 to 4), because the grid reader is
            // forward-only. Each column block starts at the split column named in splitOn. The
            // Item block starts at i.ItemId rather than an Id column.
            const string SqlQuery = @"
-- RESULT SET 1: Master, Details, and all Lookup References
SELECT
    -- 1. Master
    em.Id, em.VchNo, em.VchTypeId, em.FullVchNo, em.VchDateTime,
    em.BranchId, em.WarehouseId, em.CustomerId, em.SalesManId, em.SourceEstimateId, em.SourceSalesOrderId, em.SourceInvoiceId,
    em.Status, em.CancelReason, em.Note, em.CustomFieldData,
    em.CurrencyId, em.ExchangeRate,
    em.TotalAmount, em.TotalLineDiscount, em.DocumentDiscountType,
    em.DocumentDiscountValue, em.DocumentDiscountAmount, em.TotalDiscountAmount,
    em.TotalAmountAfterDiscount, em.TotalTaxableAmount, em.TotalTaxAmount,
    em.RoundOffAmount, em.TotalAmountWithTax,
    em.ProjectId, em.RefNumber, em.UserIdAdd, em.UserIdModify, em.CreatedAt, em.UpdatedAt,
    b.Name AS BranchName, w.Name AS WarehouseName, p.Code AS ProjectCode, p.Name AS ProjectName,
    sm.Code AS SalesmanCode, sm.Name AS SalesmanName, c.ClientName AS CustomerName,
    c.ClientCode AS CustomerCode, cur.Code AS CurrencyCode,

    -- 2. Client (Maps to em.Client)
    c.Id, c.ClientName, c.ClientCode,

    -- 3. TenantCurrency (Maps to em.Currency)
    t_cur.Id, t_cur.CurrencyId, t_cur.ExchangeRate, t_cur.IsBaseCurrency, cur.Code AS CurrencyCode, cur.Name AS CurrencyName, cur.Symbol AS CurrencySymbol,

    -- 4. Project (Maps to em.project)
    p.Id, p.Code, p.Name,

    -- 5. Employee (Maps to em.Salesman)
    sm.Id, sm.Code, sm.Name,

    -- 6. Detail Line Item (TrackingMethod columns added for batch UI support; SourceInvoiceDetailId added
    -- for the DN-created-after-Invoice case)
    ed.Id, ed.DeliveryNoteId, ed.LineNo, ed.ItemId, ed.Description, ed.UnitId, ed.Qty, ed.Rate, ed.DiscRate,
    ed.LineAmount, ed.LineDiscount, ed.LineAmountAfterDiscount,
    ed.DocumentDiscountAllocated, ed.TaxId,
    ed.TotalDiscount, ed.AmountAfterDiscount, ed.LineTaxableAmount,
    ed.LineTaxAmount, ed.LineAmountWithTax,
    ed.SourceEstimateDetailId, ed.SourceSalesOrderDetailId, ed.SourceInvoiceDetailId, ed.ConvertedQtyToInvoice,
    i.ItemCode, i.ItemName, t.Name AS TaxName, um.Code AS UnitCode,

    -- 7. Item (Maps to ed.SelectedItem)
    i.ItemId, i.ItemCode, i.ItemName, i.Description, i.TrackingMethod,
    i.DefaultExpiryDayCount, i.DefaultBestBeforeDayCount, i.DefaultAlertDayCount,

    -- 8. ItemUnit (Maps to ed.SelectedUnit)
    u.Id, u.ItemId, u.Pack, u.BaseSellPrice, u.IsBase,

    -- 9. TaxTemplate (Maps to ed.SelectedTax)
    t.*
FROM TblDeliveryNoteMaster em
LEFT JOIN TblBranch b ON em.BranchId = b.Id
LEFT JOIN TblWarehouse w ON em.WarehouseId = w.Id
LEFT JOIN TblClient c ON em.CustomerId = c.Id
LEFT JOIN TblTenantCurrency t_cur ON em.CurrencyId = t_cur.CurrencyId
LEFT JOIN TblCurrency cur ON cur.Id = t_cur.CurrencyId
LEFT JOIN TblProject p ON em.ProjectId = p.Id
LEFT JOIN TblEmployee sm ON em.SalesManId = sm.Id
LEFT JOIN TblDeliveryNoteDetail ed ON em.Id = ed.DeliveryNoteId
LEFT JOIN TblItem i ON ed.ItemId = i.ItemId
LEFT JOIN TblUnits um ON ed.UnitId = um.Id
LEFT JOIN TblItemUnit u ON ed.ItemId = u.ItemId AND ed.UnitId = u.UnitId
LEFT JOIN TblTaxTemplate t ON ed.TaxId = t.Id
WHERE em.Id = @Id
ORDER BY ed.LineNo ASC;

-- RESULT SET 2: available units for items on this delivery note
SELECT tu.Id, tu.ItemId, tu.UnitId, tu.Pack, tu.IsBase, tu.BaseSellPrice,
u.Code AS UnitCode, u.Name UnitName
FROM TblItemUnit tu
LEFT JOIN TblUnits u ON tu.UnitId = u.Id
WHERE tu.ItemId IN (SELECT ItemId FROM TblDeliveryNoteDetail WHERE DeliveryNoteId = @Id);

-- RESULT SET 3: batch rows this Delivery Note consumed from (Flow = -1, i.e. stock-out).
-- Will be empty for DN lines sourced from an Invoice (SourceInvoiceDetailId set),
-- since those never move stock at all — expected, not a bug.
SELECT `Id`, `RefDtlId`, `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`, `Qty`
FROM `TblStockLedger`
WHERE `RefType` = 'DeliveryNote' AND `RefTrId` = @Id AND `Flow` = -1
ORDER BY `Id` ASC;

-- RESULT SET 4: InvoiceDetail rows sourced directly from this DN's lines — feeds DeliveryNoteDetail.Invoiced
SELECT
    id.Id, id.InvoiceId, id.LineNo, id.ItemId, id.Description,
    id.UnitId, id.TaxId, id.Qty, id.Rate, id.DiscRate,
    id.LineAmount, id.LineDiscount, id.LineAmountAfterDiscount, id.DocumentDiscountAllocated,
    id.TotalDiscount, id.AmountAfterDiscount, id.LineTaxableAmount, id.LineTaxAmount, id.LineAmountWithTax,
    id.SourceSalesOrderDetailId, id.SourceDeliveryNoteDetailId,
    i.ItemCode, i.ItemName
FROM `TblInvoiceDetail` id
INNER JOIN `TblItem` i ON id.`ItemId` = i.`ItemId`
WHERE id.`SourceDeliveryNoteDetailId` IN (SELECT `Id` FROM `TblDeliveryNoteDetail` WHERE `DeliveryNoteId` = @Id)
ORDER BY id.`Id` ASC;";

            // Any failure is rethrown as a plain Exception with the original as the inner
            // exception, so callers see the message but not the original exception type.
            try
            {
                // The connection and grid reader are disposed at the end of the try block, after
                // all four result sets have been consumed.
                using var connection = DapperConnection();
                using var multi = await connection.QueryMultipleAsync(SqlQuery, new { Id = id });

                // RESULT SET 1
                var types = new[]
                {
                    typeof(DeliveryNoteMaster), typeof(Client), typeof(TenantCurrency), typeof(Project), typeof(Employee),
                    typeof(DeliveryNoteDetail), typeof(Item), typeof(ItemUnit), typeof(TaxTemplate)
                };
                // Each row becomes nine objects in the order of `types`. The lambda folds them
                // into a single master, so the returned list holds one reference per row, all
                // pointing at the same master.
                var detailsList = multi.Read<DeliveryNoteMaster>(types,
                    objects =>
                    {
                        var m = (DeliveryNoteMaster)objects[0];
                        var c = (Client)objects[1];
                        var curr = (TenantCurrency)objects[2];
                        var p = (Project)objects[3];
                        var s = (Employee)objects[4];
                        var ed = (DeliveryNoteDetail)objects[5];
                        var i = (Item)objects[6];
                        var u = (ItemUnit)objects[7];
                        var t = (TaxTemplate)objects[8];

                        // The Client, Currency, project and Salesman objects are taken only from
                        // the first row of a master; later rows carry the same values.
                        if (!masterDictionary.TryGetValue(m.Id, out var master))
                        {
                            master = m;
                            master.Details = new List<DeliveryNoteDetail>();
                            master.Client = c;
                            master.Currency = curr;
                            master.project = p;
                            master.Salesman = s;
                            master.StatusName = master.Status.ToString();
                            masterDictionary.Add(master.Id, master);
                        }

                        // The detail join is a LEFT JOIN, so a note without lines yields one row
                        // whose detail part is null or has Id 0. Such a row must not add an empty
                        // line.
                        if (ed != null && ed.Id > 0)
                        {
                            ed.SelectedItem = i;
                            ed.SelectedUnit = u;
                            ed.SelectedTax = t;
                            master.Details.Add(ed);
                        }
                        return master;
                    },
                    splitOn: "Id,Id,Id,Id,Id,ItemId,Id,Id"
                ).ToList();

                // RESULT SET 2
                var units = await multi.ReadAsync<ItemUnit>();
                // Builds the ItemId lookup. For example, units for items 4, 4 and 9 give two
                // lists: two units under 4 and one under 9.
                foreach (var unit in units)
                {
                    if (!itemUnitsMap.ContainsKey(unit.ItemId))
                        itemUnitsMap[unit.ItemId] = new List<ItemUnit>();
                    itemUnitsMap[unit.ItemId].Add(unit);
                }

                // RESULT SET 3
                var batchesByDetailId = await GetBatchAllocationsByDetailIdAsync(multi);

                // RESULT SET 4 -- InvoiceDetail grouped by SourceDeliveryNoteDetailId
                var invoicedByDnDetailId = (await multi.ReadAsync<InvoiceDetail>()).ToList()
                    .Where(r => r.SourceDeliveryNoteDetailId.HasValue)
                    .GroupBy(r => r.SourceDeliveryNoteDetailId!.Value)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // All rows share `@Id`, so the map holds at most one master; with no rows the
                // method returns null.
                var model = masterDictionary.Values.FirstOrDefault();

                // Unit lists, batch allocations and invoiced rows are attached only when a match
                // exists. Lines without a match keep whatever default the model gives them.
                if (model != null)
                {
                    foreach (var detail in model.Details)
                    {
                        if (itemUnitsMap.TryGetValue(detail.ItemId, out var availableUnits))
                            detail.AvailableUnits = availableUnits;
                        if (batchesByDetailId.TryGetValue(detail.Id, out var batches))
                            detail.BatchAllocations = batches;
                        if (invoicedByDnDetailId.TryGetValue(detail.Id, out var invoiced))
                            detail.Invoiced = invoiced;
                    }
                }

                return model;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        #endregion

        #region AddNew Voucher

        /// <summary>
        /// Validates outside the transaction, then inserts and posts inside it. Returns true when
        /// the generated master Id is positive; failures roll back and throw.
        /// </summary>
        public async Task<bool> AddAsync(DeliveryNoteMaster model)
        {
            #region Validations

            // Checks rights, customer, warehouse and lines, renumbers lines and loads
            // `_preferences`. Stock posting below depends on `_preferences` being set here.
            await ValidateAndOptimizeModelAsync(model);
            #endregion

            #region Save

            using var cn = DapperConnection();
            // The transaction needs an open connection, so it is opened here only if still closed.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();

            try
            {
                // Run before any insert so an over-delivery against a Sales Order line aborts
                // before anything is written. No self-exclusion is passed because a new note has
                // no stored lines yet.
                await ValidateSoQuantitiesAsync(cn, transaction, model);

                // Fills the voucher number fields on the model inside the same transaction, before
                // the INSERT below reads them.
                await AssignVoucherNoAsync<DeliveryNoteMaster, DeliveryNoteDetail>(cn, transaction, model, "TblDeliveryNoteMaster", "VchNo");
                SqlQuery = @"
INSERT INTO `TblDeliveryNoteMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `CustomerId`, `SalesManId`,
 `SourceEstimateId`, `SourceSalesOrderId`, `SourceInvoiceId`, `Status`, `Note`, `CustomFieldData`, `CurrencyId`, `ExchangeRate`,
 `TotalAmount`, `TotalLineDiscount`, `DocumentDiscountType`, `DocumentDiscountValue`, `DocumentDiscountAmount`,
 `TotalDiscountAmount`, `TotalAmountAfterDiscount`, `TotalTaxableAmount`, `TotalTaxAmount`, `RoundOffAmount`, `TotalAmountWithTax`,
 `ProjectId`, `RefNumber`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @CustomerId, @SalesManId,
 @SourceEstimateId, @SourceSalesOrderId, @SourceInvoiceId, @Status, @Note, @CustomFieldData, @CurrencyId, @ExchangeRate,
 @TotalAmount, @TotalLineDiscount, @DocumentDiscountType, @DocumentDiscountValue, @DocumentDiscountAmount,
 @TotalDiscountAmount, @TotalAmountAfterDiscount, @TotalTaxableAmount, @TotalTaxAmount, @RoundOffAmount, @TotalAmountWithTax,
 @ProjectId, @RefNumber, @UserIdAdd);
SELECT LAST_INSERT_ID();";

                // The INSERT and `SELECT LAST_INSERT_ID()` run as one batch on the same
                // connection, so the scalar is this note's new key.
                int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, BuildMasterParams(model), transaction);
                // The new Id must be on the model before details are saved, since each line's
                // DeliveryNoteId is copied from it.
                model.Id = newId;

                // Also writes back each line's generated Id. Stock ledger rows and COGS grouping
                // use those Ids as detail references.
                await SaveDetailsAsync(cn, transaction, model);

                // Stock-out + COGS for every status except Draft and Cancelled. Lines already
                // Invoiced (SourceInvoiceDetailId set, regardless of parent status) are owed through Invoice's
                // own batch selection/stock-out — DN still carries them (transaction-class behaviour for
                // reporting/links) but never drives stock/COGS here, so they're excluded below.
                switch (model.Status)
                {
                    case DeliveryNoteStatus.Draft:
                    case DeliveryNoteStatus.Cancelled:
                        break;
                    default:
                        {
                            // Only lines without SourceInvoiceDetailId can move stock here. If
                            // every line came from an invoice, no stock rows are written at all.
                            var movableLines = model.Details.Where(d => !d.SourceInvoiceDetailId.HasValue).ToList();

                            if (movableLines.Any())
                            {
                                // Uses the eight-argument base overload with the line subset and
                                // the preferences loaded during validation.
                                await PostStockOutAsync(cn, transaction, model.WarehouseId, model.VchDateTime, model.Id, "DeliveryNote", movableLines, _preferences!);
                            }
                            // Reads back the value of the stock rows just written, so it must
                            // follow the stock-out. With no stock rows it posts nothing.
                            await PostCogsJournalAsync(cn, transaction, model);
                            // Runs after the lines are saved so the new quantities count toward
                            // the Sales Order lines' converted totals and status.
                            await UpdateSourceSoAndRecalculateAsync(cn, transaction, model);
                            // Leaves a trace on the source invoice when this note delivers goods
                            // that were already billed.
                            if (model.SourceInvoiceId.HasValue)
                            {
                                await FiscalApp.Lib.Helpers.ActivityLogHelper.LogAsync(cn, transaction, "Invoice", model.SourceInvoiceId.Value, "DeliveryNoteCreated", $"Delivery Note {model.FullVchNo} created for goods already invoiced.", model.UserIdAdd);
                            }
                            break;
                        }
                }

                // The creation entry is written for every status, Draft and Cancelled included,
                // inside the transaction so it rolls back with the rest.
                await ActivityLogHelper.LogAsync(cn, transaction, "DeliveryNote", model.Id, "Created", $"Delivery Note {model.FullVchNo} created for {model.TotalAmountWithTax:N2}.", model.UserIdAdd);

                transaction.Commit();
                // A committed insert normally yields a positive Id, so this is true on success.
                return newId > 0;
            }
            catch (Exception ex)
            {
                // Undoes every write above, including voucher number assignment, detail rows,
                // stock and journal rows, before rethrowing.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }

            #endregion
        }

        #endregion

        #region Update Voucher

        /// <summary>
        /// Replaces the stored note with the model: updates master, syncs lines, clears and reposts
        /// stock and COGS, and resyncs Sales Order lines both old and new. Returns whether the
        /// master UPDATE touched a row.
        /// </summary>
        public async Task<bool> UpdateAsync(DeliveryNoteMaster model)
        {
            // Runs before validation. Passes whether the incoming status is Draft so the base
            // check can decide if saving a draft is allowed for this stored note.
            await EnsureDraftSaveAllowedAsync("TblDeliveryNoteMaster", model.Id, model.Status == DeliveryNoteStatus.Draft, "delivery note");


            // Also loads the stored note through GetByIdAsync for the 24-hour rule, before the
            // transaction starts.
            await ValidateAndOptimizeModelAsync(model);

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();

            try
            {
                // Read before the master UPDATE changes Status, so it reflects the status stored
                // before this edit.
                var wasDraft = await ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblDeliveryNoteMaster", model.Id);

                // Passing the note's own Id subtracts its currently stored quantities. It has to
                // run before SaveDetailsAsync replaces those stored lines.
                await ValidateSoQuantitiesAsync(cn, transaction, model, model.Id);

                SqlQuery = @"
UPDATE `TblDeliveryNoteMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `CustomerId` = @CustomerId,
    `SalesManId` = @SalesManId, `Status` = @Status, `Note` = @Note, `CustomFieldData` = @CustomFieldData,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    `TotalAmount` = @TotalAmount, `TotalLineDiscount` = @TotalLineDiscount, `DocumentDiscountType` = @DocumentDiscountType,
    `DocumentDiscountValue` = @DocumentDiscountValue, `DocumentDiscountAmount` = @DocumentDiscountAmount,
    `TotalDiscountAmount` = @TotalDiscountAmount, `TotalAmountAfterDiscount` = @TotalAmountAfterDiscount,
    `TotalTaxableAmount` = @TotalTaxableAmount, `TotalTaxAmount` = @TotalTaxAmount, `RoundOffAmount` = @RoundOffAmount, `TotalAmountWithTax` = @TotalAmountWithTax,
    `ProjectId` = @ProjectId, `RefNumber` = @RefNumber, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

                // Voucher number fields are absent from the SET list, so an edit keeps the stored
                // voucher number.
                int rows = await cn.ExecuteAsync(SqlQuery, BuildMasterParams(model), transaction);

                SqlQuery = "SELECT DISTINCT `SourceSalesOrderDetailId` FROM `TblDeliveryNoteDetail` WHERE `DeliveryNoteId` = @Id AND `SourceSalesOrderDetailId` IS NOT NULL;";
                // Captured before SaveDetailsAsync, so Sales Order lines this note drew from
                // before the edit are still resynced below, even if those lines were removed or
                // repointed.
                var priorSoDetailIds = (await cn.QueryAsync<int>(SqlQuery, new { Id = model.Id }, transaction)).ToList();

                await SaveDetailsAsync(cn, transaction, model);
                // Previous journal rows for this note are cleared first; the default branch then
                // reposts COGS from the current stock rows.
                await ClearJournalEntriesAsync(cn, transaction, "DeliveryNote", model.Id, action: "edited");

                switch (model.Status)
                {
                    case DeliveryNoteStatus.Draft:
                    case DeliveryNoteStatus.Cancelled:
                        {
                            // The guard must pass before the ledger rows can be deleted; Draft and
                            // Cancelled notes keep no stock rows.
                            await FiscalApp.Lib.Helpers.BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "DeliveryNote", model.Id, "changed");
                            SqlQuery = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'DeliveryNote' AND `RefTrId` = @Id;";
                            await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);
                            break;
                        }
                    default:
                        {
                            var movableLines = model.Details.Where(d => !d.SourceInvoiceDetailId.HasValue).ToList();

                            if (movableLines.Any())
                            {
                                // Uses the reconcile helper rather than a plain post because the
                                // note may already have stock rows from an earlier save.
                                await ReconcileStockOutAsync(cn, transaction, model.WarehouseId, model.VchDateTime, model.Id, "DeliveryNote", movableLines, _preferences!);
                            }
                            else
                            {
                                // Nothing non-Invoiced left on this DN — clear whatever stock it previously
                                // left (e.g. line removed/swapped) without reposting anything new.
                                await FiscalApp.Lib.Helpers.BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "DeliveryNote", model.Id, "changed");
                                // Same deletion as the Draft branch, guarded the same way, but the
                                // note then still posts COGS and resyncs Sales Orders.
                                SqlQuery = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'DeliveryNote' AND `RefTrId` = @Id;";
                                await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);
                            }
                            // With no stock rows left this posts nothing, so the cleared journal
                            // stays empty.
                            await PostCogsJournalAsync(cn, transaction, model);
                            // Covers Sales Order lines on the current lines; the loop below covers
                            // those captured before the edit. A line present in both is synced
                            // twice, which gives the same result.
                            await UpdateSourceSoAndRecalculateAsync(cn, transaction, model);
                            if (model.SourceInvoiceId.HasValue)
                            {
                                await FiscalApp.Lib.Helpers.ActivityLogHelper.LogAsync(cn, transaction, "Invoice", model.SourceInvoiceId.Value, "DeliveryNoteModified", $"Delivery Note {model.FullVchNo} (created for already-invoiced goods) was modified.", model.UserIdModify ?? 0);
                            }
                            break;
                        }
                }

                // For each previous Sales Order line, recompute its converted quantity and then
                // its order's status from the saved data.
                foreach (var soDetailId in priorSoDetailIds)
                {
                    await SyncSoLineConvertedQtyAsync(cn, transaction, soDetailId);
                    SqlQuery = "SELECT `SalesOrderId` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                    // The inner scalar looks up the order Id for the line. A missing line yields
                    // 0, which is passed on as the order Id.
                    await RecalculateSoStatusAsync(cn, transaction, await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = soDetailId }, transaction), model.UserIdModify ?? 0);
                }

                // A note that was a draft and is now saved with another status is logged as
                // created from a draft; any other edit is logged as modified.
                if (wasDraft && model.Status != DeliveryNoteStatus.Draft)
                {
                    await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "DeliveryNote", model.Id, $"Delivery Note {model.FullVchNo}", model.UserIdModify ?? 0);
                }
                else
                {
                    await ActivityLogHelper.LogAsync(cn, transaction, "DeliveryNote", model.Id, "Modified", $"Delivery Note {model.FullVchNo} was modified.", model.UserIdModify ?? 0);
                }

                transaction.Commit();
                // False only when no master row matched the Id; the remaining steps still ran and
                // were committed.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }


        #endregion

        #region Cancel Voucher(Soft Delete)

        /// <summary>
        /// Soft-deletes a note: sets status Cancelled, removes its stock rows, reverses its
        /// journal, and frees its quantities on Sales Order lines. Returns whether the master row
        /// was found.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            // The cancel right is checked before any connection or transaction is opened.
            await EnsureCancelRightAsync(userId, AppActivity.DeliveryNote, "delivery notes");


            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();

            try
            {
                SqlQuery = @"
UPDATE `TblDeliveryNoteMaster`
SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";

                // The status is written first. If the books-closing guard below throws, the catch
                // rolls this UPDATE back too.
                int rows = await cn.ExecuteAsync(SqlQuery,
                    new { Status = (int)DeliveryNoteStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                await FiscalApp.Lib.Helpers.BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "DeliveryNote", id, "changed");

                // Status alone doesn't undo what was already posted — clear the stock-out
                // rows and reverse the COGS/inventory journal.
                SqlQuery = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'DeliveryNote' AND `RefTrId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);

                // The reversal is dated today, not the note's voucher date.
                await CancelJournalAsync(cn, transaction, "DeliveryNote", id, DateTime.Today, "Reversal - Delivery Note cancelled");

                // The cancelled note no longer counts as delivered on its Sales Order lines.
                SqlQuery = "SELECT DISTINCT `SourceSalesOrderDetailId` FROM `TblDeliveryNoteDetail` WHERE `DeliveryNoteId` = @Id AND `SourceSalesOrderDetailId` IS NOT NULL;";
                // Detail rows are kept on cancel; the resync relies on the Cancelled status to
                // stop them counting. The list is materialised before the loop reuses SqlQuery and
                // the connection.
                foreach (var soDetailId in (await cn.QueryAsync<int>(SqlQuery, new { Id = id }, transaction)).ToList())
                {
                    await SyncSoLineConvertedQtyAsync(cn, transaction, soDetailId);
                    SqlQuery = "SELECT `SalesOrderId` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                    await RecalculateSoStatusAsync(cn, transaction, await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = soDetailId }, transaction), userId);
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

        #endregion

        #region Private Helpers

        /// <summary>
        /// Posts one debit per COGS account and item and one matching credit per inventory account
        /// and item. Amounts come from this note's stock-out values per detail line.
        /// </summary>
        private async Task PostCogsJournalAsync(IDbConnection cn, IDbTransaction transaction, DeliveryNoteMaster model)
        {
            // Actual posted unit cost per line comes from its StockOut ledger rows — never today's master cost.
            var stockOutValue = await GetPostedValueByDetailAsync(cn, transaction, "DeliveryNote", model.Id, StockFlow.Out);
            // Nothing was taken from stock (for example, every line is invoice-sourced), so no
            // journal is posted.
            if (!stockOutValue.Any()) return;

            // Keys combine account and item, so lines of the same item on the same account merge
            // into one entry.
            var cogsGroups = new Dictionary<(int AccId, int ItemId), decimal>();
            var assetGroups = new Dictionary<(int AccId, int ItemId), decimal>();

            // Lines already Invoiced (SourceInvoiceDetailId set, regardless of parent status) owe Invoice's own
            // COGS posting — excluded here so the same physical cost is never posted twice.
            foreach (var line in model.Details.Where(d => !d.SourceInvoiceDetailId.HasValue))
            {
                // Lines without stock-out rows get 0 and are skipped, as are lines whose posted
                // value is exactly zero.
                var amount = stockOutValue.GetValueOrDefault(line.Id);
                if (amount == 0) continue;

                SqlQuery = "SELECT `AccIdCogs`, `AccIdAsset` FROM `TblItem` WHERE `ItemId` = @ItemId;";
                var accounts = await cn.QuerySingleOrDefaultAsync<(int? AccIdCogs, int? AccIdAsset)>(SqlQuery, new { ItemId = line.ItemId }, transaction);

                // Both accounts are required. The throw aborts the caller's transaction, so
                // neither stock nor journal for the note is kept.
                if (accounts.AccIdCogs is null || accounts.AccIdAsset is null)
                    throw new InvalidOperationException($"COGS and inventory accounts must be set on item '{line.ItemName}'.");

                // For example, two lines of item 7 costing 30 and 20 with COGS account 501 give
                // one entry (501, 7) of 50. The asset account gets the same 50 as a credit below,
                // so debits always equal credits.
                cogsGroups[(accounts.AccIdCogs.Value, line.ItemId)] = cogsGroups.GetValueOrDefault((accounts.AccIdCogs.Value, line.ItemId)) + amount;
                assetGroups[(accounts.AccIdAsset.Value, line.ItemId)] = assetGroups.GetValueOrDefault((accounts.AccIdAsset.Value, line.ItemId)) + amount;
            }

            var entries = new List<JournalEntry>();
            foreach (var ((accId, itemId), amount) in cogsGroups)
            {
                entries.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = accId,
                    DrAmount = amount,
                    RefType = "DeliveryNote",
                    RefTrId = model.Id,
                    Narration = $"Delivery Note {model.FullVchNo} - COGS",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ItemId = itemId,
                    ClientId = model.CustomerId
                });
            }
            foreach (var ((accId, itemId), amount) in assetGroups)
            {
                entries.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = accId,
                    CrAmount = amount,
                    RefType = "DeliveryNote",
                    RefTrId = model.Id,
                    Narration = $"Delivery Note {model.FullVchNo} - Inventory",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ItemId = itemId,
                    ClientId = model.CustomerId
                });
            }

            // Posts both sides together with the caller's connection and transaction.
            await PostJournalEntriesAsync1(cn, transaction, entries, false);
        }

        /// <summary>
        /// Writes one negative ledger row per line after the books-closing check for the note date.
        /// If the preference forbids negative stock, each line is first compared against current
        /// on-hand.
        /// </summary>
        private async Task PostStockOutAsync(IDbConnection cn, IDbTransaction transaction, DeliveryNoteMaster model)
        {
            await FiscalApp.Lib.Helpers.BooksClosingGuard.EnsureOpenAsync(cn, transaction, model.VchDateTime, "posted");

            SqlQuery = "SELECT `AllowNegativeStock` FROM `TblPreference` WHERE `Id` = 1;";
            // Reads the preference row with Id 1; the result decides whether the on-hand check
            // below runs.
            bool allowNegative = await cn.ExecuteScalarAsync<bool>(SqlQuery, transaction: transaction);

            var ledgerRows = new List<StockLedgerEntry>();

            foreach (var line in model.Details)
            {
                if (!allowNegative)
                {
                    SqlQuery = @"
SELECT COALESCE(SUM(`Qty`), 0)
FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId;";
                    // On-hand is the sum of all ledger quantities for the item in this warehouse,
                    // across all dates and units.
                    var onHand = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { ItemId = line.ItemId, model.WarehouseId }, transaction);

                    // For example, on-hand 3 and line Qty 5 throws with both figures in the
                    // message, before anything is inserted.
                    if (onHand < line.Qty)
                        throw new InvalidOperationException($"Insufficient stock for '{line.ItemName}' in the selected warehouse. On hand: {onHand}, required: {line.Qty}.");
                }

                // Qty is negated because this is a stock-out. RefDtlId ties the row back to its
                // detail line.
                ledgerRows.Add(new StockLedgerEntry
                {
                    ItemId = line.ItemId,
                    WarehouseId = model.WarehouseId,
                    UnitId = line.UnitId,
                    Qty = -line.Qty,
                    TranDate = model.VchDateTime,
                    RefType = "DeliveryNote",
                    RefTrId = model.Id,
                    RefDtlId = line.Id
                });
            }

            SqlQuery = @"
INSERT INTO `TblStockLedger` (`ItemId`, `WarehouseId`, `UnitId`, `Qty`, `TranDate`, `RefType`, `RefTrId`, `RefDtlId`)
VALUES (@ItemId, @WarehouseId, @UnitId, @Qty, @TranDate, @RefType, @RefTrId, @RefDtlId);";
            // Dapper runs the INSERT once per element of the list; an empty list inserts nothing.
            await cn.ExecuteAsync(SqlQuery, ledgerRows, transaction);
        }

        /// <summary>
        /// Brings stored lines in line with model.Details: deletes stored lines missing from the
        /// model, updates matching ones, and inserts the rest. It also renumbers lines and writes
        /// generated Ids back onto the model.
        /// </summary>
        private async Task SaveDetailsAsync(IDbConnection cn, IDbTransaction transaction, DeliveryNoteMaster model)
        {
            SqlQuery = "SELECT `Id` FROM `TblDeliveryNoteDetail` WHERE `DeliveryNoteId` = @Id;";
            var existingIds = (await cn.QueryAsync<int>(SqlQuery, new { model.Id }, transaction)).ToHashSet();

            // New lines carry Id 0 and are excluded, so they never protect a stored row from
            // deletion.
            var dtoIds = model.Details.Where(d => d.Id > 0).Select(d => d.Id).ToHashSet();
            // For example, stored {11, 12, 13} and model lines {11, 13, 0} delete 12, update 11
            // and 13, and insert the new line.
            var idsToDelete = existingIds.Except(dtoIds).ToList();

            if (idsToDelete.Any())
            {
                // Dapper expands the list into an IN clause; the call is skipped when nothing
                // needs deleting.
                SqlQuery = "DELETE FROM `TblDeliveryNoteDetail` WHERE `Id` IN @Ids;";
                await cn.ExecuteAsync(SqlQuery, new { Ids = idsToDelete }, transaction);
            }

            var lineNo = 1;
            foreach (var line in model.Details)
            {
                line.DeliveryNoteId = model.Id;
                // Line numbers follow the model's list order from 1, overwriting any incoming
                // value.
                line.LineNo = lineNo++;

                // A positive Id not stored under this note is treated as new and inserted,
                // receiving a fresh Id.
                if (line.Id > 0 && existingIds.Contains(line.Id))
                {
                    SqlQuery = @"
UPDATE `TblDeliveryNoteDetail` SET
    `LineNo` = @LineNo, `ItemId` = @ItemId, `Description` = @Description, `UnitId` = @UnitId, `TaxId` = @TaxId,
    `Qty` = @Qty, `Rate` = @Rate, `DiscRate` = @DiscRate,
    `LineAmount` = @LineAmount, `LineDiscount` = @LineDiscount, `LineAmountAfterDiscount` = @LineAmountAfterDiscount,
    `DocumentDiscountAllocated` = @DocumentDiscountAllocated, `TotalDiscount` = @TotalDiscount,
    `AmountAfterDiscount` = @AmountAfterDiscount, `LineTaxableAmount` = @LineTaxableAmount,
    `LineTaxAmount` = @LineTaxAmount, `LineAmountWithTax` = @LineAmountWithTax,
    `SourceEstimateDetailId` = @SourceEstimateDetailId, `SourceSalesOrderDetailId` = @SourceSalesOrderDetailId,
    `SourceInvoiceDetailId` = @SourceInvoiceDetailId, `ConvertedQtyToInvoice` = @ConvertedQtyToInvoice
WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, line, transaction);
                }
                else
                {
                    SqlQuery = @"
INSERT INTO `TblDeliveryNoteDetail`
(`DeliveryNoteId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `TaxId`, `Qty`, `Rate`, `DiscRate`,
 `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, `DocumentDiscountAllocated`, `TotalDiscount`,
 `AmountAfterDiscount`, `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`,
 `SourceEstimateDetailId`, `SourceSalesOrderDetailId`, `SourceInvoiceDetailId`, `ConvertedQtyToInvoice`)
VALUES
(@DeliveryNoteId, @LineNo, @ItemId, @Description, @UnitId, @TaxId, @Qty, @Rate, @DiscRate,
 @LineAmount, @LineDiscount, @LineAmountAfterDiscount, @DocumentDiscountAllocated, @TotalDiscount,
 @AmountAfterDiscount, @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax,
 @SourceEstimateDetailId, @SourceSalesOrderDetailId, @SourceInvoiceDetailId, @ConvertedQtyToInvoice);
SELECT LAST_INSERT_ID();";
                    // The INSERT and LAST_INSERT_ID run as one batch on this connection, giving
                    // the new line's key.
                    var newLineId = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);
                    line.Id = newLineId;
                }
            }
        }

        /// <summary>
        /// One parameter object serves both the master INSERT and UPDATE, carrying Id and both user
        /// columns. Status and DocumentDiscountType are sent as their integer values.
        /// </summary>
        private object BuildMasterParams(DeliveryNoteMaster m) => new
        {
            m.Id,
            m.VchTypeId,
            m.VchNo,
            m.FullVchNo,
            m.VchDateTime,
            m.BranchId,
            m.WarehouseId,
            m.CustomerId,
            m.SalesManId,
            m.SourceEstimateId,
            m.SourceSalesOrderId,
            m.SourceInvoiceId,
            Status = (int)m.Status,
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
            m.ProjectId,
            m.RefNumber,
            m.UserIdAdd,
            m.UserIdModify
        };

        /// <summary>
        /// Rejects the note if any Sales Order line would be over-delivered. When excludeSelfId is
        /// given, that note's stored quantities are taken out of the pool first.
        /// </summary>
        private async Task ValidateSoQuantitiesAsync(IDbConnection cn, IDbTransaction transaction, DeliveryNoteMaster model, int? excludeSelfId = null)
        {
            // Checks run once per line, but each check sums every model line that points at the
            // same Sales Order line, so split lines are validated together.
            foreach (var line in model.Details.Where(l => l.SourceSalesOrderDetailId.HasValue))
            {
                SqlQuery = "SELECT `Qty`, `ConvertedQtyToDN`, `ConvertedQtyToDirectInvoice` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                // A missing Sales Order line returns a default tuple of zeros, so any positive
                // quantity against it fails.
                var soLine = await cn.QuerySingleOrDefaultAsync<(decimal Qty, decimal ConvertedQtyToDN, decimal ConvertedQtyToDirectInvoice)>(SqlQuery, new { Id = line.SourceSalesOrderDetailId }, transaction);

                // Quantity already taken from the Sales Order line by Delivery Notes and direct Sales Invoices.
                var pooled = soLine.ConvertedQtyToDN + soLine.ConvertedQtyToDirectInvoice;
                if (excludeSelfId.HasValue)
                {
                    SqlQuery = "SELECT COALESCE(SUM(dd.`Qty`), 0) FROM `TblDeliveryNoteDetail` dd WHERE dd.`SourceSalesOrderDetailId` = @SoDetailId AND dd.`DeliveryNoteId` = @SelfId;";
                    var selfConverted = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { SoDetailId = line.SourceSalesOrderDetailId, SelfId = excludeSelfId }, transaction);
                    // For example, SO Qty 10 with ConvertedQtyToDN 6, of which this note holds 4,
                    // gives a pool of 2. Editing the note to 5 makes 7, which passes.
                    pooled -= selfConverted;
                }

                // For example, pool 7 and two lines of 2 each on the same SO line make 11 > 10, so
                // it throws with 3 remaining. The message shows only the current line's quantity.
                if (pooled + model.Details.Where(d => d.SourceSalesOrderDetailId == line.SourceSalesOrderDetailId).Sum(d => d.Qty) > soLine.Qty)
                {
                    var remaining = soLine.Qty - pooled;
                    throw new InvalidOperationException($"Cannot deliver {line.Qty:N2} of '{line.ItemName}' — only {remaining:N2} remaining on the source Sales Order line.");
                }
            }
        }

        /// <summary>
        /// Resyncs the converted quantity of each Sales Order line this note draws from, then
        /// recalculates status once per distinct order and logs the delivery on it.
        /// </summary>
        private async Task UpdateSourceSoAndRecalculateAsync(IDbConnection cn, IDbTransaction transaction, DeliveryNoteMaster model)
        {
            // A set, so an order referenced by several lines is recalculated and logged once.
            var sourceSoIds = new HashSet<int>();
            foreach (var line in model.Details.Where(l => l.SourceSalesOrderDetailId.HasValue))
            {
                await SyncSoLineConvertedQtyAsync(cn, transaction, line.SourceSalesOrderDetailId!.Value);

                SqlQuery = "SELECT `SalesOrderId` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                var soId = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = line.SourceSalesOrderDetailId }, transaction);
                sourceSoIds.Add(soId);
            }

            foreach (var soId in sourceSoIds)
            {
                // Both the recalculation and the log use model.UserIdAdd, on updates as well as
                // adds.
                await RecalculateSoStatusAsync(cn, transaction, soId, model.UserIdAdd);
                await FiscalApp.Lib.Helpers.ActivityLogHelper.LogAsync(cn, transaction, "SalesOrder", soId, "ConvertedToDeliveryNote", $"Delivered via {model.FullVchNo}.", model.UserIdAdd);
            }
        }

        /// <summary>
        /// Checks rights, required fields and lines, renumbers lines from 1, and loads
        /// `_preferences`. Returns true or throws; it does not catch.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(DeliveryNoteMaster model)
        {
            DeliveryNoteMaster? existingdata = null;

            if (model.Id > 0)
            {
                // The stored note is needed for its CreatedAt in the 24-hour rule and is passed to
                // the base item validation.
                existingdata = await GetByIdAsync(model.Id);
            }

            if (model.Id < 1)
            {
                // A new note (Id 0 or less) needs the Add right for the UserIdAdd user.
                if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.DeliveryNote, RightType.Add))
                {
                    throw new UnauthorizedAccessException("Not authorised to create delivery notes");
                }
            }
            else
            {
                if (!model.UserIdModify.HasValue)
                    throw new ArgumentNullException("Invalid user");

                // Either the Modify right or the base rule on editing one's own draft allows the
                // edit; the 24-hour path below is tried only when both fail.
                var canModify = await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.DeliveryNote, RightType.Modify)
                                 || await CanEditOwnDraftAsync(model.UserIdModify.Value, AppActivity.DeliveryNote, "TblDeliveryNoteMaster", model.Id);
                if (!canModify)
                {
                    // For example, a note created 10 hours before now, edited by a user with only
                    // ModifyOneDay, is allowed. At 30 hours the else branch refuses it.
                    if (existingdata != null && DateTime.UtcNow - existingdata.CreatedAt <= TimeSpan.FromHours(24))
                    {
                        if (!await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.DeliveryNote, RightType.ModifyOneDay))
                            throw new UnauthorizedAccessException("Not authorised to modify this delivery note");
                    }
                    else
                    {
                        throw new UnauthorizedAccessException("Not authorised to modify this delivery note after 24 hours. Modify right is required.");
                    }
                }
            }

            // Item-level checks in the base run before the header and line checks below.
            await ValidateAndOptimizeItemBasedTransactionAsync(model, existingdata);

            if (model.CustomerId <= 0)
                throw new InvalidOperationException("Customer is required.");

            if (model.WarehouseId <= 0)
                throw new InvalidOperationException("Warehouse is required.");

            if (!model.Details.Any())
                throw new InvalidOperationException("At least one item line is required.");

            // Lines are numbered in list order, matching the numbering SaveDetailsAsync applies
            // later.
            int lineNo = 1;
            foreach (var line in model.Details)
            {
                if (line.ItemId <= 0)
                    throw new InvalidOperationException("Each line must have an item selected.");
                if (line.Qty <= 0)
                    throw new InvalidOperationException("Line quantity must be greater than zero.");

                line.LineNo = lineNo++;
            }

            // Loaded last, after every check has passed. Add and Update pass this value to the
            // stock posting helpers.
            _preferences = await GetPreferencesAsync();
            if (_preferences is null)
                throw new InvalidOperationException("Fiscal preferences are not configured!, Go to settings and configure first.");

            return true;
        }

        #endregion

        #region Not used Vochar Methods

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public Task<IEnumerable<DeliveryNoteMaster>> GetAllByClientAsync(int ClientId)
        {
            throw new NotSupportedException();
        }

        #endregion


        /// <summary>
        /// Filtered list restricted to branches the caller may access, newest voucher number first.
        /// Null filter values switch their conditions off.
        /// </summary>
        public async Task<IEnumerable<DeliveryNoteMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // For example, requested [1, 2, 5] and accessible [2, 5, 7] give [2, 5]. With no
            // requested branches, all accessible branches are used.
            var branchIds = filter.BranchIds is not null && filter.BranchIds.Any()
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;
            // No permitted branch means an empty result without querying; an empty IN list would
            // not be valid SQL.
            if (!branchIds.Any()) return Enumerable.Empty<DeliveryNoteMaster>();

            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, w.`Name` AS WarehouseName
FROM `TblDeliveryNoteMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON m.`WarehouseId` = w.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR c.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";
            // LIMIT is appended only when a limit is given; otherwise the statement is just
            // terminated.
            if (filter.Limit.HasValue)
                {SqlQuery += " LIMIT @Limit;";}
            else
                {SqlQuery += ";";}
                

            // Dapper expands BranchIds into the IN clause. The Limit parameter is passed in both
            // cases but used only when LIMIT was appended.
            return await GetDataListAsync<DeliveryNoteMaster>(SqlQuery, new 
            { 
                BranchIds = branchIds, 
                filter.FromDate, 
                filter.ToDate, 
                filter.Status, 
                filter.SearchText,
                filter.Limit 
            });
        }
        
    }
}
