/*
 * Creates, edits, cancels and reads sales invoices in MySQL through Dapper, keeping each create,
 * edit and cancel inside one transaction that is rolled back and rethrown on any failure. AddAsync
 * and UpdateAsync share one pipeline. They split sales-order lines across delivery-note lines,
 * validate rights and totals, apply round-off, and run the credit, e-invoicing and source-quantity
 * checks. They then write the master row and then its detail rows, and for Open invoices post
 * stock-out, journal rows and source-document statuses. The _preferences field is filled during
 * validation and read later by stock and journal posting. E-invoice dispatch runs only after
 * commit and records failures instead of throwing them.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels;
using FiscalApp.Models.TransModels.FinancialModels;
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
    /// Builds on ItemTransactionRepoBase for connections, the shared SqlQuery member, stock and
    /// journal posting, and status recalculation. Each method assigns SqlQuery immediately before
    /// the statement that uses it.
    /// </summary>
    public class InvoiceRepository : ItemTransactionRepoBase, IInvoiceRepository
    {
        /// <summary>
        /// Tenant preferences for the current save. The constructor does not set it.
        /// ValidateAndOptimizeModelAsync loads it, ApplyRoundOffAsync loads it only if it is still
        /// null, and PostAccountingAsync and the stock-out calls read it afterwards. Validation
        /// therefore has to run before any posting on the same instance.
        /// </summary>
        private Preference _preferences;
        /// <summary>
        /// Used after commit to read the tenant's e-invoicing configuration and to process an
        /// invoice into its e-invoice result.
        /// </summary>
        private readonly IEInvoiceDispatchService _eInvoiceDispatch;
        /// <summary>
        /// Stores the e-invoice outcome for an invoice, written by DispatchEInvoiceAsync for both
        /// successful and failed dispatches.
        /// </summary>
        private readonly IEInvoiceRecordRepository _eInvoiceRecordRepo;
        /// <summary>
        /// Handed to ApplyLineWarehouseRulesAsync during validation, together with the acting user
        /// id.
        /// </summary>
        private readonly IUserBranchAccessRepository _userAccessRepo;

        /// <summary>
        /// Item and unit repositories go to the base class; the e-invoicing and access dependencies
        /// are kept for dispatch and validation.
        /// </summary>
        public InvoiceRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo, IMasterRepository<Unit> unitRepo, IEInvoiceDispatchService eInvoiceDispatch, IEInvoiceRecordRepository eInvoiceRecordRepo, IUserBranchAccessRepository userAccessRepo) : base(tenantContext, itemRepo, unitRepo)
        {
            _eInvoiceDispatch = eInvoiceDispatch;
            _eInvoiceRecordRepo = eInvoiceRecordRepo;
            _userAccessRepo = userAccessRepo;
        }

        /// <summary>
        /// Creates an invoice, and the order of steps matters. Lines are split first so every later
        /// check and total sees the final lines. Details are inserted only once the master id
        /// exists. Accounting is posted after stock-out because it reads this invoice's stock-out
        /// cost back from the ledger. Returns true when the insert produced a positive id.
        /// </summary>
        public async Task<bool> AddAsync(InvoiceMaster model)
        {
            using var cn = DapperConnection();
            // BeginTransaction needs an open connection, so a closed one from DapperConnection is
            // opened first; the using declarations dispose the transaction before the connection.
            if (cn.State == ConnectionState.Closed)
                cn.Open();

            using var transaction = cn.BeginTransaction();

            try
            {
                // Sales-order lines without a delivery-note link are replaced by one line per
                // delivery-note line that can still take quantity, plus a remainder line;
                // validation and quantity checks below run on this expanded list.
                model.Details = await ExpandCombinedSoLinesAsync(cn, transaction, model.Details);
                // Checks the Add right, loads _preferences, applies line warehouse rules, computes
                // totals and, for non-draft invoices, sets MasAccId, which PostAccountingAsync
                // later requires.
                await ValidateAndOptimizeModelAsync(model);
                // Round-off is applied after the totals exist; the resulting RoundOffAmount feeds
                // the ZATCA readiness check and the journal.
                await ApplyRoundOffAsync(model);
                // Returns null when there is no credit problem or the invoice is not Open, returns
                // a note when an authorised override let it through, and throws otherwise; the
                // note is logged after the save.
                var creditOverride = await EnsureCustomerCreditAsync(cn, transaction, model);
                // A null id tells the date guard there is no stored invoice yet.
                await ZatcaPhase2Guard.EnsureDateAllowedAsync(cn, transaction, "TblInvoiceMaster", null, model.VchDateTime, "invoice");
                // Only Open invoices are checked for e-invoice readiness; the returned type
                // replaces whatever EInvoiceType the caller sent and is what the insert writes.
                if (model.Status == InvoiceStatus.Open)
                    model.EInvoiceType = await ZatcaPhase2Guard.EnsureReadyAsync(cn, transaction, "Invoice", model.CustomerId, model.Details.Select(d => d.TaxId), false, model.RoundOffAmount, model.TotalAdjustmentWithTax, model.CurrencyId, model.ExchangeRate, null, model.EInvoiceType, model.VchDateTime);
                // The null excludeSelfId means no stored quantity of this invoice is subtracted,
                // since nothing has been saved yet.
                await ValidateSoQuantitiesAsync(cn, transaction, model, null);
                await ValidateDnQuantitiesAsync(cn, transaction, model, null);
                // Runs after all validation and before the insert, on the same connection and
                // transaction.
                await AssignVoucherNoAsync(cn, transaction, model, "TblInvoiceMaster", "VchNo");

                SqlQuery = @"
INSERT INTO `TblInvoiceMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `CustomerId`, `SalesManId`, `InvoiceMode`,
 `SourceEstimateId`, `SourceSalesOrderId`, `SourceDeliveryNoteId`, `Status`, `PaymentStatus`, `Note`, `CustomFieldData`,
 `CurrencyId`, `ExchangeRate`, `PayModeId`, `PayTermId`, `DueDate`, `MasAccId`, `VanId`, `VanDaySessionId`,
 `TotalAdjustmentTaxable`, `TotalAdjustmentTax`, `TotalAdjustmentWithTax`,
 `RetentionPercentage`, `RetentionAmount`, `TotalAmountAfterRetention`,
 `TotalAmount`, `TotalLineDiscount`, `DocumentDiscountType`, `DocumentDiscountValue`, `DocumentDiscountAmount`,
 `TotalDiscountAmount`, `TotalAmountAfterDiscount`, `TotalTaxableAmount`, `TotalTaxAmount`, `RoundOffAmount`, `TotalAmountWithTax`,
 `ProjectId`, `RefNumber`, `EInvoiceType`, `UaeTransactionType`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @CustomerId, @SalesManId, @InvoiceMode,
 @SourceEstimateId, @SourceSalesOrderId, @SourceDeliveryNoteId, @Status, @PaymentStatus, @Note, @CustomFieldData,
 @CurrencyId, @ExchangeRate, @PayModeId, @PayTermId, @DueDate, @MasAccId, @VanId, @VanDaySessionId,
 @TotalAdjustmentTaxable, @TotalAdjustmentTax, @TotalAdjustmentWithTax,
 @RetentionPercentage, @RetentionAmount, @TotalAmountAfterRetention,
 @TotalAmount, @TotalLineDiscount, @DocumentDiscountType, @DocumentDiscountValue, @DocumentDiscountAmount,
 @TotalDiscountAmount, @TotalAmountAfterDiscount, @TotalTaxableAmount, @TotalTaxAmount, @RoundOffAmount, @TotalAmountWithTax,
 @ProjectId, @RefNumber, @EInvoiceType, @UaeTransactionType, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                // The batch ends with SELECT LAST_INSERT_ID(), so the scalar is the new master id;
                // it is stored on the model because detail rows, stock, journal and log entries
                // all key on it.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, BuildMasterParams(model), transaction);
                model.Id = newId;

                // No stored rows match yet, so every line is inserted and receives its new detail
                // id, which the stock-out posting and the per-line cost lookup in
                // PostAccountingAsync match on.
                await SaveDetailsAsync(cn, transaction, model);
                if (model.Status == InvoiceStatus.Open)
                {
                    // Lines linked to a delivery-note line post no stock-out from this invoice; if
                    // every line is linked, the stock call is skipped entirely.
                    var stockableDetails = model.Details.Where(d => !d.SourceDeliveryNoteDetailId.HasValue).ToList();
                    if (stockableDetails.Any())
                        await PostStockOutAsync(cn, transaction, model.WarehouseId, model.VchDateTime, model.Id, "Invoice", stockableDetails, _preferences);
                    // Must follow the stock-out post: PostAccountingAsync reads this invoice's
                    // stock-out value per detail line from the ledger to build the COGS and
                    // inventory rows.
                    await PostAccountingAsync(cn, transaction, model);
                    // Rebuilds converted quantities on linked sales-order and delivery-note lines
                    // and recalculates their statuses, logging each source document once.
                    await UpdateSourceDocumentsAndRecalculateAsync(cn, transaction, model);
                }
                // Runs for every status, drafts included, after all rows are written.
                await PaymentStatusHelper.RefreshInvoiceAsync(cn, transaction, model.Id);
                // The created entry records the voucher number and the total formatted to two
                // decimals, under the adding user.
                await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", model.Id, "Created", $"Invoice {model.FullVchNo} created for {model.TotalAmountWithTax:N2}.", model.UserIdAdd);
                if (creditOverride != null)
                    await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", model.Id, "CreditLimitOverride", creditOverride, model.UserIdAdd);

                // Commit comes before the e-invoice dispatch, so the dispatched invoice is the
                // committed one and a dispatch problem cannot undo the save.
                transaction.Commit();

                if (model.Status == InvoiceStatus.Open)
                    await DispatchEInvoiceAsync(model);

                return newId > 0;
            }
            catch (Exception ex)
            {
                // Any failure rolls back the whole save and is rethrown as a plain Exception
                // carrying the same message, with the caught exception as its inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Edits a stored invoice along the same pipeline as AddAsync, with extra guards.
        /// POS-settled invoices and disallowed draft saves are rejected before any transaction
        /// starts. ZATCA editability, payments on a cash sale, bank deposits and the settled amount
        /// are then checked inside it. The voucher number is not reassigned. The UPDATE leaves
        /// VchNo, FullVchNo, the source ids, van fields and the adjustment and retention columns as
        /// stored.
        /// </summary>
        public async Task<bool> UpdateAsync(InvoiceMaster model)
        {
            await EnsureNotPosInvoiceAsync(model.Id, "changed");
            await EnsureDraftSaveAllowedAsync("TblInvoiceMaster", model.Id, model.Status == InvoiceStatus.Draft, "invoice");
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
                cn.Open();

            using var transaction = cn.BeginTransaction();

            try
            {
                // Read before the UPDATE overwrites Status, so the log step can tell a draft being
                // posted apart from an ordinary edit.
                var wasDraft = await ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblInvoiceMaster", model.Id);
                await ZatcaPhase2Guard.EnsureEditableAsync(cn, transaction, "Invoice", model.Id, "invoice");
                // Checked whenever the saved mode is Cash: any positive allocation from a
                // non-cancelled customer payment or a PDC receipt blocks the save.
                if (model.InvoiceMode == InvoiceMode.Cash)
                    await EnsureNoPaymentsReceivedAsync(cn, transaction, model.Id);
                // The verb only fills the error message.
                await EnsureNotInBankDepositAsync(cn, transaction, model.Id, "changed");
                model.Details = await ExpandCombinedSoLinesAsync(cn, transaction, model.Details);
                await ValidateAndOptimizeModelAsync(model);
                await ApplyRoundOffAsync(model);
                var creditOverride = await EnsureCustomerCreditAsync(cn, transaction, model);
                // Runs after totals and round-off, so the new TotalAmountWithTax is what gets
                // compared with the amount already received.
                await EnsureTotalCoversSettlementsAsync(cn, transaction, model);
                await ZatcaPhase2Guard.EnsureDateAllowedAsync(cn, transaction, "TblInvoiceMaster", model.Id, model.VchDateTime, "invoice");
                if (model.Status == InvoiceStatus.Open)
                    model.EInvoiceType = await ZatcaPhase2Guard.EnsureReadyAsync(cn, transaction, "Invoice", model.CustomerId, model.Details.Select(d => d.TaxId), false, model.RoundOffAmount, model.TotalAdjustmentWithTax, model.CurrencyId, model.ExchangeRate, null, model.EInvoiceType, model.VchDateTime);
                // Passing the invoice id lets the checks subtract this invoice's own stored
                // quantities before adding the incoming ones.
                await ValidateSoQuantitiesAsync(cn, transaction, model, model.Id);
                await ValidateDnQuantitiesAsync(cn, transaction, model, model.Id);

                SqlQuery = @"
UPDATE `TblInvoiceMaster` SET
    `VchDateTime` = @VchDateTime, `InvoiceMode` = @InvoiceMode, `MasAccId`=@MasAccId,
    `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `CustomerId` = @CustomerId, `SalesManId` = @SalesManId,
    `PaymentStatus` = @PaymentStatus, `PayModeId` = @PayModeId, `PayTermId` = @PayTermId, `DueDate` = @DueDate,
    `Status` = @Status, `Note` = @Note, `CustomFieldData` = @CustomFieldData,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    `TotalAmount` = @TotalAmount, `TotalLineDiscount` = @TotalLineDiscount, `DocumentDiscountType` = @DocumentDiscountType,
    `DocumentDiscountValue` = @DocumentDiscountValue, `DocumentDiscountAmount` = @DocumentDiscountAmount,
    `TotalDiscountAmount` = @TotalDiscountAmount, `TotalAmountAfterDiscount` = @TotalAmountAfterDiscount,
    `TotalTaxableAmount` = @TotalTaxableAmount, `TotalTaxAmount` = @TotalTaxAmount, `RoundOffAmount` = @RoundOffAmount, `TotalAmountWithTax` = @TotalAmountWithTax,
    `ProjectId` = @ProjectId, `RefNumber` = @RefNumber, `EInvoiceType` = @EInvoiceType, `UaeTransactionType` = @UaeTransactionType, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                // The affected row count decides the return value.
                var rows = await cn.ExecuteAsync(SqlQuery, BuildMasterParams(model), transaction);
                // Stored lines missing from the model are deleted and their sources resynced; kept
                // lines are updated and new ones inserted.
                await SaveDetailsAsync(cn, transaction, model);

                if (model.Status == InvoiceStatus.Open)
                {
                    var stockableDetails = model.Details.Where(d => !d.SourceDeliveryNoteDetailId.HasValue).ToList();
                    // With stockable lines, the existing ledger rows are reconciled to the new
                    // lines. With none, the books-closing guard runs and every ledger row of this
                    // invoice is removed.
                    if (stockableDetails.Any())
                        await ReconcileStockOutAsync(cn, transaction, model.WarehouseId, model.VchDateTime, model.Id, "Invoice", stockableDetails, _preferences);
                    else
                    {
                        await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "Invoice", model.Id, "changed");
                        SqlQuery = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'Invoice' AND `RefTrId` = @Id;";
                        await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);
                    }
                    await PostAccountingAsync(cn, transaction, model);
                    await UpdateSourceDocumentsAndRecalculateAsync(cn, transaction, model);
                }
                else
                {
                    // A Draft or other non-Open save leaves no stock movement, so ledger rows from
                    // an earlier Open save are deleted once the books-closing guard allows it.
                    await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "Invoice", model.Id, "changed");
                    SqlQuery = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'Invoice' AND `RefTrId` = @Id;";
                    await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);
                }
                await PaymentStatusHelper.RefreshInvoiceAsync(cn, transaction, model.Id);
                // The log entry switches on wasDraft. A stored draft saved with another status is
                // logged as created from a draft; anything else is logged as modified. A null
                // UserIdModify logs user 0.
                if (wasDraft && model.Status != InvoiceStatus.Draft)
                    await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "Invoice", model.Id, "Invoice " + model.FullVchNo, model.UserIdModify ?? default);
                else
                    await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", model.Id, "Modified", $"Invoice {model.FullVchNo} was modified.", model.UserIdModify ?? default);
                if (creditOverride != null)
                    await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", model.Id, "CreditLimitOverride", creditOverride, model.UserIdModify ?? default);
                transaction.Commit();

                if (model.Status == InvoiceStatus.Open)
                    await DispatchEInvoiceAsync(model);

                return rows > 0;
            }
            catch (Exception ex)
            {
                // Same rollback and wrapping as AddAsync.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Blocks an edit that would lower the invoice total below what customer payments and PDC
        /// receipts already allocate to it. UNION ALL keeps separate detail lines of the same
        /// voucher, and GROUP BY then sums them per voucher number for the message. A half-cent
        /// tolerance absorbs rounding: with 100.00 received, a new total of 99.996 passes and 99.99
        /// throws.
        /// </summary>
        private async Task EnsureTotalCoversSettlementsAsync(IDbConnection cn, IDbTransaction transaction, InvoiceMaster model)
        {
            SqlQuery = @"
SELECT x.`FullVchNo`, SUM(x.`Amount`) AS Amount FROM (
    SELECT pm.`FullVchNo`, d.`PayAmount` AS Amount FROM `TblCustomerPaymentDetail` d
    INNER JOIN `TblCustomerPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
    WHERE d.`InvoiceId` = @Id AND d.`PayAmount` > 0
    UNION ALL
    SELECT p.`FullVchNo`, pd.`PayAmount` FROM `TblPDCReceiptDetail` pd
    INNER JOIN `TblPDCReceipt` p ON pd.`PDCReceiptId` = p.`Id` AND p.`Status` IN (1,2)
    WHERE pd.`InvoiceId` = @Id AND pd.`PayAmount` > 0
) x
GROUP BY x.`FullVchNo`
ORDER BY x.`FullVchNo`;";
            // Payment masters whose Status equals the Cancelled value 3 are excluded; on the PDC
            // side only receipts in status 1 or 2 count.
            var received = (await cn.QueryAsync<(string FullVchNo, decimal Amount)>(SqlQuery, new { Id = model.Id, Cancelled = 3 }, transaction)).ToList();
            var receivedTotal = received.Sum(s => s.Amount);
            // A zero or negative received sum means there is nothing to protect, so the edit
            // proceeds.
            if (receivedTotal <= 0 || model.TotalAmountWithTax >= receivedTotal - 0.005m)
                return;
            var names = string.Join(", ", received.Select(s => $"{s.FullVchNo} {s.Amount:N2}"));
            throw new InvalidOperationException($"This invoice already has {receivedTotal:N2} received against it ({names}), so its total cannot go down to {model.TotalAmountWithTax:N2}. Reduce or remove those payment amounts on this invoice first, then edit it.");
        }

        /// <summary>
        /// Used only when the saved mode is Cash. GROUP_CONCAT over an empty set returns NULL, so
        /// no payments gives a null string and the method returns. Otherwise the distinct voucher
        /// numbers, merged across both sources by UNION, appear in the error.
        /// </summary>
        private async Task EnsureNoPaymentsReceivedAsync(IDbConnection cn, IDbTransaction transaction, int invoiceId)
        {
            SqlQuery = @"
SELECT GROUP_CONCAT(x.`FullVchNo` ORDER BY x.`FullVchNo` SEPARATOR ', ') FROM (
    SELECT DISTINCT pm.`FullVchNo` FROM `TblCustomerPaymentDetail` d
    INNER JOIN `TblCustomerPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
    WHERE d.`InvoiceId` = @Id AND d.`PayAmount` > 0
    UNION
    SELECT DISTINCT p.`FullVchNo` FROM `TblPDCReceiptDetail` pd
    INNER JOIN `TblPDCReceipt` p ON pd.`PDCReceiptId` = p.`Id` AND p.`Status` IN (1,2)
    WHERE pd.`InvoiceId` = @Id AND pd.`PayAmount` > 0
) x;";
            var names = await cn.ExecuteScalarAsync<string>(SqlQuery, new { Id = invoiceId, Cancelled = 3 }, transaction);
            if (!string.IsNullOrEmpty(names))
                throw new InvalidOperationException($"This invoice has payments received ({names}), so it cannot be changed to a cash sale. Cancel those payments first, or keep it as a credit sale.");
        }

        /// <summary>
        /// Inner joins drop any invoice whose customer, currency or branch row cannot be matched.
        /// No branch restriction applies here, unlike GetFiltered.
        /// </summary>
        public async Task<IEnumerable<InvoiceMaster>> GetAllAsync()
        {
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<InvoiceMaster>(SqlQuery);
        }

        /// <summary>
        /// Same columns and joins as GetAllAsync, limited to one customer.
        /// </summary>
        public async Task<IEnumerable<InvoiceMaster>> GetAllByClientAsync(int ClientId)
        {
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.`CustomerId` = @ClientId
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<InvoiceMaster>(SqlQuery, new { ClientId });
        }

        /// <summary>
        /// Branch access is enforced by intersection. Requested branches [1, 4] with accessible [1,
        /// 2] query only branch 1. Requesting [4] leaves nothing and returns an empty list without
        /// touching the database. No requested branches means all accessible ones.
        /// </summary>
        public async Task<IEnumerable<InvoiceMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            var branchIds = filter.BranchIds?.Any() == true
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;
            if (!branchIds.Any())
                return [];

            // Each optional filter is written as '@X IS NULL OR ...', so a null filter value
            // switches that condition off. Dapper expands @BranchIds into a list for IN. Search
            // text matches anywhere in the voucher number or the customer name.
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, cu.`Name` AS CancelledByName
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
LEFT JOIN `TblAppUser` cu ON m.`CancelledBy` = cu.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR c.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";
            // LIMIT is appended only when a limit is set, so an unset limit returns every matching
            // row, newest voucher number first.
            if (filter.Limit.HasValue) SqlQuery += " LIMIT @Limit;"; else SqlQuery += ";";
            return await GetDataListAsync<InvoiceMaster>(SqlQuery, new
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
        /// Loads one invoice with its lookups, lines, item units, consumed batches, credit-note
        /// returns and e-invoice record in one round trip; the result sets must be read in the
        /// order the SQL emits them. The first set has one row per detail line, repeating the
        /// master columns, and is multi-mapped into nine objects. The splitOn list must match the
        /// column groups in the SELECT, so an added Id or ItemId column inside a group shifts the
        /// boundaries. Returns null when no invoice row exists.
        /// </summary>
        public async Task<InvoiceMaster?> GetByIdAsync(int id)
        {
            // Accumulators for the mapping: masters by id, and all units of the invoice's items by
            // item id.
            var masterDictionary = new Dictionary<int, InvoiceMaster>();
            var itemUnitsMap = new Dictionary<int, List<ItemUnit>>();

            var query = @"
-- RESULT SET 1: Master, Details, and all Lookup References
SELECT
    em.Id, em.VchNo, em.VchTypeId, em.FullVchNo, em.VchDateTime, em.InvoiceMode,
    em.BranchId, em.WarehouseId, em.CustomerId, em.SalesManId,
    em.SourceEstimateId, em.SourceSalesOrderId, em.SourceDeliveryNoteId,
    em.PaymentStatus, em.PayModeId, em.PayTermId, em.DueDate, em.IsSent, em.SentDateTime, em.IsViewed, em.ViewedDateTime,
    em.Status, em.CancelReason, em.CancelledAt, em.CancelledBy, cu.Name AS CancelledByName, em.Note, em.CustomFieldData,
    em.CurrencyId, em.ExchangeRate,
    em.TotalAmount, em.TotalLineDiscount, em.DocumentDiscountType,
    em.DocumentDiscountValue, em.DocumentDiscountAmount, em.TotalDiscountAmount,
    em.TotalAmountAfterDiscount, em.TotalTaxableAmount, em.TotalTaxAmount,
    em.RoundOffAmount, em.TotalAmountWithTax,
    em.ProjectId, em.RefNumber, em.EInvoiceType, em.UaeTransactionType, em.PosOrderId, em.UserIdAdd, em.UserIdModify, em.CreatedAt, em.UpdatedAt,
    b.Name AS BranchName, w.Name AS WarehouseName, p.Code AS ProjectCode, p.Name AS ProjectName,
    sm.Code AS SalesmanCode, sm.Name AS SalesmanName,
    c.ClientName AS CustomerName, c.ClientCode AS CustomerCode, c.BillAddress CustomerBillAddress, c.VatRegNo CustomerTaxNumber,
    c.RegionalName AS CustomerRegionalName, c.CompanyRegNumber AS CustomerCrNumber, c.BuildingNo AS CustomerBuildingNo,
    c.StreetName AS CustomerStreetName, c.District AS CustomerDistrict, ci.Name AS CustomerCity, c.PostalCode AS CustomerPostalCode,
    c.AdditionalNo AS CustomerAdditionalNo, co.Name AS CustomerCountry,
    cur.Code AS CurrencyCode,
    -- 2. Client (Maps to em.Client); the address and e-invoice type are for the form's ZATCA B2B check
    c.Id, c.ClientName, c.ClientCode, c.BillAddress, c.VatRegNo, c.PhoneNo, c.eInvoiceType,
    c.StreetName, c.BuildingNo, c.District, c.PostalCode, c.CountryId, c.CityId, ci.Name AS CityName, co.Code AS CountryCode,
  -- 3. TenantCurrency (Maps to em.Currency)
    t_cur.Id, t_cur.CurrencyId, t_cur.ExchangeRate, t_cur.IsBaseCurrency, cur.Code AS CurrencyCode, cur.Name AS CurrencyName, cur.Symbol AS CurrencySymbol,
    -- 4. Project (Maps to em.project)
    p.Id, p.Code, p.Name,
    -- 5. Employee (Maps to em.Salesman)
    sm.Id, sm.Code, sm.Name,
    -- 6. Detail Line Item (TrackingMethod columns added for batch UI support)
    ed.Id, ed.InvoiceId, ed.LineNo, ed.ItemId, ed.Description, ed.UnitId, ed.WarehouseId, ed.Qty, ed.Rate, ed.DiscRate,
    ed.LineAmount, ed.LineDiscount, ed.LineAmountAfterDiscount,
    ed.DocumentDiscountAllocated, ed.TaxId,
    ed.TotalDiscount, ed.AmountAfterDiscount, ed.LineTaxableAmount,
    ed.LineTaxAmount, ed.LineAmountWithTax,
    ed.SourceEstimateDetailId, ed.SourceSalesOrderDetailId, ed.SourceDeliveryNoteDetailId,
    i.ItemCode, i.ItemName, t.Name AS TaxName, i.RegionalName AS ItemRegionalName, t.Rate AS TaxRate, um.Code AS UnitCode,
    -- 7. Item (Maps to ed.SelectedItem)
    i.ItemId, i.ItemCode, i.ItemName, i.Description, i.TrackingMethod,
    i.DefaultExpiryDayCount, i.DefaultBestBeforeDayCount, i.DefaultAlertDayCount,
    -- 8. ItemUnit (Maps to ed.SelectedUnit)
    u.Id, u.ItemId, u.Pack, u.BaseSellPrice, u.IsBase,
    -- 9. TaxTemplate (Maps to ed.SelectedTax)
    t.*
FROM TblInvoiceMaster em
LEFT JOIN TblBranch b ON em.BranchId = b.Id
LEFT JOIN TblWarehouse w ON em.WarehouseId = w.Id
LEFT JOIN TblClient c ON em.CustomerId = c.Id
LEFT JOIN TblCities ci ON ci.Id = c.CityId
LEFT JOIN TblCountries co ON co.Id = c.CountryId
LEFT JOIN TblTenantCurrency t_cur ON em.CurrencyId = t_cur.CurrencyId
LEFT JOIN TblCurrency cur ON cur.Id = t_cur.CurrencyId
LEFT JOIN TblProject p ON em.ProjectId = p.Id
LEFT JOIN TblEmployee sm ON em.SalesManId = sm.Id
LEFT JOIN TblAppUser cu ON em.CancelledBy = cu.Id
LEFT JOIN TblInvoiceDetail ed ON em.Id = ed.InvoiceId
LEFT JOIN TblItem i ON ed.ItemId = i.ItemId
LEFT JOIN TblUnits um ON ed.UnitId = um.Id
LEFT JOIN TblItemUnit u ON ed.ItemId = u.ItemId AND ed.UnitId = u.UnitId
LEFT JOIN TblTaxTemplate t ON ed.TaxId = t.Id
WHERE em.Id = @Id
ORDER BY ed.LineNo ASC;

-- RESULT SET 2: Fetch all available units for items on this invoice
SELECT tu.Id, tu.ItemId, tu.UnitId, tu.Pack, tu.IsBase, tu.BaseSellPrice,
u.Code AS UnitCode, u.Name UnitName
FROM TblItemUnit tu
LEFT JOIN TblUnits u ON tu.UnitId = u.Id
WHERE tu.ItemId IN (SELECT ItemId FROM TblInvoiceDetail WHERE InvoiceId = @Id);
-- RESULT SET 3: Batch rows this Invoice consumed from (Flow = -1, i.e. stock-out).
SELECT `Id`, `RefDtlId`, `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`, `Qty`
FROM `TblStockLedger`
WHERE `RefType` = 'Invoice' AND `RefTrId` = @Id AND `Flow` = -1
ORDER BY `Id` ASC;
-- RESULT SET 4: every non-Void CreditNoteDetail row created against this Invoice's lines
SELECT
    cnd.`Id`, cnd.`CreditNoteId`, cnd.`LineNo`, cnd.`ItemId`, cnd.`Description`,
    cnd.`UnitId`, cnd.`TaxId`, cnd.`Qty`, cnd.`Rate`, cnd.`DiscRate`,
    cnd.`LineAmount`, cnd.`LineDiscount`, cnd.`LineAmountAfterDiscount`, cnd.`DocumentDiscountAllocated`,
    cnd.`TotalDiscount`, cnd.`AmountAfterDiscount`, cnd.`LineTaxableAmount`, cnd.`LineTaxAmount`, cnd.`LineAmountWithTax`,
    cnd.`SourceInvoiceDetailId`, cnd.`ReturnToStock`,
    cnm.`Status` AS CreditNoteStatus, cnm.`FullVchNo` AS CreditNoteFullVchNo
FROM `TblCreditNoteDetail` cnd
INNER JOIN `TblCreditNoteMaster` cnm ON cnd.`CreditNoteId` = cnm.`Id`
WHERE cnd.`SourceInvoiceDetailId` IN (SELECT `Id` FROM `TblInvoiceDetail` WHERE `InvoiceId` = @Id)
  AND cnm.`Status` <> @VoidStatus
ORDER BY cnd.`Id` ASC;
-- RESULT SET 5: NEW — the e-invoice record for this Invoice, if one exists.
-- Read separately rather than folded into the main multi-map, since adding a 10th
-- type to that splitOn chain is high-risk for low benefit — this is a simple
-- one-row-or-none lookup.
SELECT * FROM `TblEInvoiceRecord` WHERE `RefType` = 'Invoice' AND `RefTrId` = @Id;";

            try
            {
                using var connection = DapperConnection();
                // The VoidStatus parameter keeps voided credit notes out of the returned-lines
                // set.
                using var multi = await connection.QueryMultipleAsync(query, new { Id = id, VoidStatus = (int)CreditNoteStatus.Void });

                // Type order matches the column groups of result set 1 and the indices used in the
                // mapping function below.
                Type[] types =
                {
                    typeof(InvoiceMaster), typeof(Client), typeof(TenantCurrency), typeof(Project), typeof(Employee),
                    typeof(InvoiceDetail), typeof(Item), typeof(ItemUnit), typeof(TaxTemplate)
                };

                // Called once per joined row. The first row for the master creates the dictionary
                // entry and attaches the single-valued lookups; later rows only contribute detail
                // lines.
                var result = multi.Read(types, (objects) =>
                {
                    var master = (InvoiceMaster)objects[0];
                    var client = (Client)objects[1];
                    var currency = (TenantCurrency)objects[2];
                    var project = (Project)objects[3];
                    var employee = (Employee)objects[4];
                    var detail = (InvoiceDetail)objects[5];
                    var item = (Item)objects[6];
                    var itemUnit = (ItemUnit)objects[7];
                    var taxTemplate = (TaxTemplate)objects[8];

                    if (!masterDictionary.TryGetValue(master.Id, out var dictionaryEntry))
                    {
                        dictionaryEntry = master;
                        dictionaryEntry.Details = new List<InvoiceDetail>();
                        dictionaryEntry.Client = client;
                        dictionaryEntry.Currency = currency;
                        dictionaryEntry.project = project;
                        dictionaryEntry.Salesman = employee;
                        // StatusName is filled from the enum name.
                        dictionaryEntry.StatusName = dictionaryEntry.Status.ToString();
                        masterDictionary.Add(dictionaryEntry.Id, dictionaryEntry);
                    }

                    // With no lines, the LEFT JOIN still yields one row whose detail part is null
                    // or has Id 0; that row only registers the master.
                    if (detail != null && detail.Id > 0)
                    {
                        detail.SelectedItem = item;
                        detail.SelectedUnit = itemUnit;
                        detail.SelectedTax = taxTemplate;
                        dictionaryEntry.Details.Add(detail);
                    }

                    return dictionaryEntry;
                }, splitOn: "Id,Id,Id,Id,Id,ItemId,Id,Id").ToList();

                // Result Set 2: Populate the isolated item unit mapping cache dictionary
                var availableUnits = await multi.ReadAsync<ItemUnit>();
                // Groups every unit defined for the invoice's items by ItemId, so each line can
                // offer all units of its item, not just the chosen one.
                foreach (var unit in availableUnits)
                {
                    if (!itemUnitsMap.ContainsKey(unit.ItemId))
                        itemUnitsMap[unit.ItemId] = new List<ItemUnit>();

                    itemUnitsMap[unit.ItemId].Add(unit);
                }

                // Reads result set 3 through the base helper, keyed by detail id; it has to sit
                // between the unit read and the credit-note read.
                var batchesByDetailId = await GetBatchAllocationsByDetailIdAsync(multi);
                var returned = (await multi.ReadAsync<CreditNoteDetail>()).ToList();
                // Credit-note lines are grouped by the invoice line they return; rows without a
                // positive SourceInvoiceDetailId are dropped.
                var returnedByInvoiceDetailId = returned
                    .Where(r => r.SourceInvoiceDetailId > 0)
                    .GroupBy(r => r.SourceInvoiceDetailId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Result Set 5: the e-invoice record for this Invoice, if one exists.
                var eInvoice = await multi.ReadSingleOrDefaultAsync<EInvoiceRecord>();

                // After all rows are processed, map the cached units and external batches into their respective detail rows
                var invoice = masterDictionary.Values.FirstOrDefault();
                // No master row means the invoice does not exist and null is returned. Otherwise
                // each line receives its units, batches and returned credit-note lines where any
                // exist.
                if (invoice != null)
                {
                    // The record is attached even when null, which EnsureKsaEInvoiceAsync then
                    // treats as not yet submitted.
                    invoice.EInvoice = eInvoice;
                    foreach (var row in invoice.Details)
                    {
                        if (itemUnitsMap.TryGetValue(row.ItemId, out var itemUnits))
                            row.AvailableUnits = itemUnits;

                        if (batchesByDetailId.TryGetValue(row.Id, out var batches))
                            row.BatchAllocations = batches;

                        if (returnedByInvoiceDetailId.TryGetValue(row.Id, out var returnedRows))
                            row.ReturnedDetails = returnedRows;
                    }
                }
                return invoice;
            }
            catch (Exception ex)
            {
                // Errors are wrapped in a plain Exception that keeps the message and the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Submits an invoice through the dispatch service and upserts the outcome as its e-invoice
        /// record. The record holds the UUID, hash, QR code, Icv and Pih values, plus a snapshot of
        /// the tenant's seller names, VAT number and country. If reading the config, processing or
        /// that first upsert throws, a Failed record with the exception message is upserted
        /// instead, so callers after commit do not see the error. An exception from that fallback
        /// upsert itself propagates.
        /// </summary>
        private async Task DispatchEInvoiceAsync(InvoiceMaster model)
        {
            try
            {
                // Config is read first so its regime and seller details can fill the record
                // alongside the result.
                var config = await _eInvoiceDispatch.GetTenantConfigAsync();
                var result = await _eInvoiceDispatch.ProcessDocumentAsync(model);
                // ResponseLog keeps the raw response, or the error message when there is none; a
                // null result regime falls back to the tenant's configured regime.
                await _eInvoiceRecordRepo.UpsertAsync(new EInvoiceRecord
                {
                    RefType = "Invoice",
                    RefTrId = model.Id,
                    Uuid = result.Uuid,
                    Hash = result.Hash,
                    QrCode = result.QrCodeBase64,
                    Status = result.Status,
                    ResponseLog = result.RawResponse ?? result.ErrorMessage,
                    SubmittedAt = DateTime.UtcNow,
                    Icv = result.Icv,
                    Pih = result.Pih,
                    Regime = result.Regime ?? config.Regime,
                    CountryCodeSnapshot = config.CountryCode,
                    SellerNameEnSnapshot = config.SellerNameEn,
                    SellerNameArSnapshot = config.SellerNameAr,
                    SellerVatNumberSnapshot = config.SellerVatNumber,
                });
            }
            catch (Exception ex)
            {
                // The failure record carries no UUID, hash or QR code, so both
                // EnsureKsaEInvoiceAsync and ResubmitEInvoiceAsync will dispatch this invoice
                // again.
                await _eInvoiceRecordRepo.UpsertAsync(new EInvoiceRecord
                {
                    RefType = "Invoice",
                    RefTrId = model.Id,
                    Status = EInvoiceStatus.Failed,
                    ResponseLog = ex.Message,
                    SubmittedAt = DateTime.UtcNow,
                });
            }
        }

        /// <summary>
        /// Dispatches again only under the Ksa or Zatca regimes, only for Open invoices, and only
        /// when the invoice lacks a Submitted or Approved record with a QR code. An Approved record
        /// with an empty QrCode is dispatched again, and so is a Failed one; a Submitted one with a
        /// QR code is left alone. Other regimes return before the invoice is even loaded, and a
        /// missing invoice throws.
        /// </summary>
        public async Task EnsureKsaEInvoiceAsync(int invoiceId)
        {
            var config = await _eInvoiceDispatch.GetTenantConfigAsync();
            if (!(config.Regime == EInvoiceRegime.Ksa || config.Regime == EInvoiceRegime.Zatca))
                return;
            var model = await GetByIdAsync(invoiceId)
                ?? throw new InvalidOperationException("Invoice not found.");
            if (model.Status != InvoiceStatus.Open)
                return;
            var e = model.EInvoice;
            if (e != null && (e.Status == EInvoiceStatus.Submitted || e.Status == EInvoiceStatus.Approved) && !string.IsNullOrEmpty(e.QrCode))
                return;
            await DispatchEInvoiceAsync(model);
        }

        /// <summary>
        /// Requires the Modify right on invoices, then accepts only Open invoices. The stored
        /// record status is read as an int and cast, and only Submitted or Approved stop the
        /// resubmission. Returns true once dispatch has run; dispatch failures end up in the Failed
        /// record rather than in the return value.
        /// </summary>
        public async Task<bool> ResubmitEInvoiceAsync(int invoiceId, int userId)
        {
            await EnsureRightAsync(userId, AppActivity.Invoice, RightType.Modify, "resubmit invoice e-invoices");

            var model = await GetByIdAsync(invoiceId)
                ?? throw new InvalidOperationException("Invoice not found.");

            if (model.Status != InvoiceStatus.Open)
                throw new InvalidOperationException("Only Open (posted) invoices can be submitted for e-invoicing.");

            SqlQuery = "SELECT Status FROM TblEInvoiceRecord WHERE RefType='Invoice' AND RefTrId=@Id";
            var status = (EInvoiceStatus)await ExecuteScalarAsync<int>(SqlQuery, new { Id = invoiceId });
            if (status == EInvoiceStatus.Submitted || status == EInvoiceStatus.Approved)
                throw new InvalidOperationException("This invoice has already been successfully submitted and does not need resubmission.");

            await DispatchEInvoiceAsync(model);
            return true;
        }

        /// <summary>
        /// Finds the first non-cancelled bank deposit that includes this invoice. A null result
        /// means there is none and the check passes; the verb fills the error message for edit or
        /// cancel.
        /// </summary>
        private async Task EnsureNotInBankDepositAsync(IDbConnection cn, IDbTransaction transaction, int invoiceId, string verb)
        {
            var depositNo = await cn.ExecuteScalarAsync<string?>(@"
SELECT bd.`FullVchNo` FROM `TblBankDepositDetail` bdd
INNER JOIN `TblBankDeposit` bd ON bdd.`DepositId` = bd.`Id`
WHERE bdd.`InvoiceId` = @Id AND bd.`Status` <> @DepositCancelled
LIMIT 1;", new { Id = invoiceId, DepositCancelled = (int)BankDepositStatus.Cancelled }, transaction);
            if (depositNo != null)
                throw new InvalidOperationException($"This cash sale is included in bank deposit {depositNo} and cannot be {verb}. Cancel the deposit first.");
        }

        /// <summary>
        /// Cancels an invoice. The cancel right and POS origin are checked first. Then, inside one
        /// transaction, it locks the master row, runs the e-invoicing, link, van-day, deposit and
        /// payment guards, marks the invoice Cancelled, deletes its stock ledger rows, reverses its
        /// journal, and reopens the sales orders and delivery notes it consumed. Any failure rolls
        /// back everything.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.Invoice, "invoices");
            await EnsureNotPosInvoiceAsync(id, "cancelled");
            // The reason is trimmed and required; one longer than 500 characters is cut to its
            // first 500.
            reason = (reason ?? "").Trim();
            if (reason.Length == 0)
                throw new InvalidOperationException("A cancellation reason is required.");
            if (reason.Length > 500)
                reason = reason[..500];

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
                cn.Open();

            using var transaction = cn.BeginTransaction();

            try
            {
                // FOR UPDATE locks the master row for the rest of the transaction, so a second
                // cancel of the same invoice waits and then sees the Cancelled status.
                SqlQuery = "SELECT `Id`, `FullVchNo`, `Status`, `VanDaySessionId`, `VchDateTime` FROM `TblInvoiceMaster` WHERE `Id` = @Id FOR UPDATE;";
                var invoice = await cn.QuerySingleOrDefaultAsync<(int Id, string FullVchNo, InvoiceStatus Status, int? VanDaySessionId, DateTime VchDateTime)>(SqlQuery, new { Id = id }, transaction);
                // QuerySingleOrDefaultAsync returns a default tuple when no row matches, so Id 0
                // signals a missing invoice.
                if (invoice.Id == 0)
                    throw new InvalidOperationException("Invoice not found.");
                // Both cancelled statuses are refused, so a cancel cannot be repeated.
                if (invoice.Status is InvoiceStatus.CancelledDraft or InvoiceStatus.Cancelled)
                    throw new InvalidOperationException("This invoice is already cancelled.");
                // Passes whether the invoice is a Draft, along with its date, and names a credit
                // note as the alternative in any message.
                await ZatcaPhase2Guard.EnsureCancelAllowedAsync(cn, transaction, invoice.Status == InvoiceStatus.Draft, invoice.VchDateTime, "invoice", "Issue a credit note for it");
                await ZatcaPhase2Guard.EnsureUaeCancelAllowedAsync(cn, transaction, "Invoice", id, "invoice");
                await EnsureInvoiceCancelAllowedAsync(cn, transaction, invoice.Id, invoice.VanDaySessionId);
                await EnsureNotInBankDepositAsync(cn, transaction, invoice.Id, "cancelled");

                // Counts allocations from non-cancelled customer payments plus PDC receipts in
                // status 1 or 2. Unlike the edit checks, rows with a zero PayAmount count here
                // too.
                SqlQuery = @"
SELECT
  (SELECT COUNT(*) FROM `TblCustomerPaymentDetail` d
   INNER JOIN `TblCustomerPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` <> @PaymentCancelled
   WHERE d.`InvoiceId` = @Id)
+ (SELECT COUNT(*) FROM `TblPDCReceiptDetail` pd
   INNER JOIN `TblPDCReceipt` p ON pd.`PDCReceiptId` = p.`Id` AND p.`Status` IN (1,2)
   WHERE pd.`InvoiceId` = @Id);";
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = id, PaymentCancelled = 3 }, transaction) > 0)
                    throw new InvalidOperationException("This invoice has payments or post-dated cheques allocated to it. Cancel those first.");

                SqlQuery = @"
UPDATE `TblInvoiceMaster`
SET `Status` = @Status, `CancelReason` = @Reason, `CancelledAt` = UTC_TIMESTAMP(), `CancelledBy` = @UserId, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
                // UTC_TIMESTAMP records the cancel time in UTC on the database server; the same
                // user is stored as canceller and modifier.
                var rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)InvoiceStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                // The books-closing guard runs before this invoice's stock rows are deleted, so a
                // closed stock period makes the whole cancel roll back.
                await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "Invoice", id, "changed");
                SqlQuery = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'Invoice' AND `RefTrId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);
                // The reversal is dated with the server's local date at the time of cancelling,
                // not the invoice date.
                await CancelJournalAsync(cn, transaction, "Invoice", id, DateTime.Today, $"Reversal - Invoice {invoice.FullVchNo} cancelled");

                // Called after the status change, within the same transaction, to resync the
                // source lines and recalculate their documents.
                await ReopenSourceDocumentsAsync(cn, transaction, id, invoice.FullVchNo, userId);
                await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", id, "Cancelled", "Invoice " + invoice.FullVchNo + " cancelled. Reason: " + reason, userId);

                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                // Same rollback and wrapping as AddAsync.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Refuses cancellation while anything still depends on the invoice. The first check counts
        /// e-invoice records under the Zatca or Uae regimes that reached Submitted, Approved or
        /// PossibleSuccess. It also counts any Zatca record with an Icv set, whatever its status.
        /// For example, a Failed Zatca record carrying an Icv still blocks the cancel, while a
        /// Failed Uae record does not.
        /// </summary>
        private static async Task EnsureInvoiceCancelAllowedAsync(IDbConnection cn, IDbTransaction transaction, int invoiceId, int? vanDaySessionId)
        {
            var submitted = await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblEInvoiceRecord`
WHERE `RefType` = 'Invoice' AND `RefTrId` = @Id AND `Regime` IN @SentRegimes
  AND (`Status` IN @SentStatuses OR (`Regime` = @Phase2 AND `Icv` IS NOT NULL));",
                new
                {
                    Id = invoiceId,
                    SentRegimes = new[] { (int)EInvoiceRegime.Zatca, (int)EInvoiceRegime.Uae },
                    SentStatuses = new[] { (int)EInvoiceStatus.Submitted, (int)EInvoiceStatus.Approved, (int)EInvoiceStatus.PossibleSuccess },
                    Phase2 = (int)EInvoiceRegime.Zatca
                }, transaction);
            if (submitted > 0)
                throw new InvalidOperationException("This invoice has been submitted to the e-invoicing gateway and cannot be cancelled. If ZATCA rejected it, correct it and resend; once accepted, issue a credit note instead.");

            // Each subquery returns at most one voucher number or NULL, so QuerySingleAsync always
            // gets exactly one row. Links are checked in the order credit note, post delivery
            // note, delivery note, and the first one found throws.
            var links = await cn.QuerySingleAsync<(string? CreditNote, string? PostDeliveryNote, string? DeliveryNote)>(@"
SELECT
  (SELECT `FullVchNo` FROM `TblCreditNoteMaster` WHERE `SourceInvoiceId` = @Id AND `Status` <> @CreditNoteVoid LIMIT 1) AS CreditNote,
  (SELECT `FullVchNo` FROM `TblPostDeliveryNoteMaster` WHERE `SourceInvoiceId` = @Id AND `Status` <> @PdnCancelled LIMIT 1) AS PostDeliveryNote,
  (SELECT `FullVchNo` FROM `TblDeliveryNoteMaster` WHERE `SourceInvoiceId` = @Id AND `Status` <> @DnCancelled LIMIT 1) AS DeliveryNote;",
                new
                {
                    Id = invoiceId,
                    CreditNoteVoid = (int)CreditNoteStatus.Void,
                    PdnCancelled = (int)PostDeliveryNoteStatus.Cancelled,
                    DnCancelled = (int)DeliveryNoteStatus.Cancelled
                }, transaction);
            if (links.CreditNote != null)
                throw new InvalidOperationException($"Credit note {links.CreditNote} was issued against this invoice. Void it first.");
            if (links.PostDeliveryNote != null)
                throw new InvalidOperationException($"Post delivery note {links.PostDeliveryNote} was made from this invoice. Cancel it first.");
            if (links.DeliveryNote != null)
                throw new InvalidOperationException($"Delivery note {links.DeliveryNote} was made from this invoice. Cancel it first.");

            // Only a van sale tied to a session is checked. The expression yields 1 when that
            // session's ClosedAt is set, so a closed van day blocks the cancel.
            if (vanDaySessionId.HasValue
                && await cn.ExecuteScalarAsync<int>("SELECT `ClosedAt` IS NOT NULL FROM `TblVanDaySession` WHERE `Id` = @Id;", new { Id = vanDaySessionId.Value }, transaction) == 1)
                throw new InvalidOperationException("This van sale belongs to a closed van day and cannot be cancelled.");
        }

        /// <summary>
        /// Resyncs the converted quantities of every sales-order and delivery-note line this
        /// invoice drew on, then recalculates each affected document once. The sets collapse
        /// duplicates: three lines from one delivery note give one recalculation and one log entry.
        /// A delivery-note line that came from a sales-order line adds that sales order too.
        /// Delivery notes are processed before sales orders.
        /// </summary>
        private async Task ReopenSourceDocumentsAsync(IDbConnection cn, IDbTransaction transaction, int invoiceId, string fullVchNo, int userId)
        {
            SqlQuery = "SELECT `SourceSalesOrderDetailId`, `SourceDeliveryNoteDetailId` FROM `TblInvoiceDetail` WHERE `InvoiceId` = @Id;";
            // Read from the detail rows, which stay in place when an invoice is cancelled.
            var lines = (await cn.QueryAsync<(int? SourceSalesOrderDetailId, int? SourceDeliveryNoteDetailId)>(SqlQuery, new { Id = invoiceId }, transaction)).ToList();
            var soIds = new HashSet<int>();
            var dnIds = new HashSet<int>();
            foreach (var line in lines)
            {
                if (line.SourceSalesOrderDetailId.HasValue)
                {
                    await SyncSoLineConvertedQtyAsync(cn, transaction, line.SourceSalesOrderDetailId.Value);
                    SqlQuery = "SELECT `SalesOrderId` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                    soIds.Add(await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = line.SourceSalesOrderDetailId }, transaction));
                }
                if (line.SourceDeliveryNoteDetailId.HasValue)
                {
                    await SyncDnLineConvertedQtyAsync(cn, transaction, line.SourceDeliveryNoteDetailId.Value);
                    SqlQuery = "SELECT `DeliveryNoteId`, `SourceSalesOrderDetailId` FROM `TblDeliveryNoteDetail` WHERE `Id` = @Id;";
                    var (deliveryNoteId, sourceSo) = await cn.QuerySingleAsync<(int DeliveryNoteId, int? SourceSalesOrderDetailId)>(SqlQuery, new { Id = line.SourceDeliveryNoteDetailId }, transaction);
                    dnIds.Add(deliveryNoteId);
                    if (sourceSo.HasValue)
                    {
                        SqlQuery = "SELECT `SalesOrderId` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                        soIds.Add(await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = sourceSo }, transaction));
                    }
                }
            }
            foreach (var dnId in dnIds)
            {
                await RecalculateDnStatusAsync(cn, transaction, dnId, userId);
                await ActivityLogHelper.LogAsync(cn, transaction, "DeliveryNote", dnId, "InvoiceCancelled", $"Invoice {fullVchNo} cancelled; its quantities can be invoiced again.", userId);
            }
            foreach (var soId in soIds)
            {
                await RecalculateSoStatusAsync(cn, transaction, soId, userId);
                await ActivityLogHelper.LogAsync(cn, transaction, "SalesOrder", soId, "InvoiceCancelled", $"Invoice {fullVchNo} cancelled; its quantities can be invoiced again.", userId);
            }
        }

        /// <summary>
        /// Uses its own connection, outside any transaction. A null or zero PosOrderId passes; any
        /// positive value throws with the verb in the message.
        /// </summary>
        private async Task EnsureNotPosInvoiceAsync(int invoiceId, string verb)
        {
            SqlQuery = "SELECT `PosOrderId` FROM `TblInvoiceMaster` WHERE `Id` = @Id;";
            var posOrderId = await ExecuteScalarAsync<int?>(SqlQuery, new { Id = invoiceId });
            if (posOrderId.HasValue && posOrderId.Value > 0)
                throw new InvalidOperationException($"This invoice was settled at the POS, so it cannot be {verb} here. Use a refund at the POS.");
        }

        /// <summary>
        /// Builds the journal for an Open invoice in base currency, multiplying document amounts by
        /// ExchangeRate and rounding to 4 decimals. The header account takes the total as a debit.
        /// Income is credited at taxable plus discount, the discount is debited, tax is credited
        /// per payable account, and stock-out cost moves from inventory to COGS. Example at rate 1,
        /// no round-off: taxable 90, discount 10 and tax 13.5 give Dr account 103.5 and discount
        /// 10, against Cr income 100 and tax 13.5, both sides 113.5.
        /// </summary>
        private async Task PostAccountingAsync(IDbConnection cn, IDbTransaction transaction, InvoiceMaster model)
        {
            // Preferences must already have been loaded by validation.
            if (_preferences == null) throw new Exception("Failed to fecth preference!");

            var rate = model.ExchangeRate;
            // All rows are collected in memory and posted together at the end.
            var journalRows = new List<JournalEntry>();
            int customerAccId = 0;

            // 1. Debit: Customer Receivables or Cash
          
            int debitAccId = model.MasAccId ?? throw new Exception("Invalid account!");

            // MasAccId takes the whole debit. Validation sets it to the receivables account for
            // credit sales; for cash it is the caller's account or the undeposited-funds default.
            customerAccId = model.MasAccId.Value;

            journalRows.Add(new JournalEntry
            {
                TranDate = model.VchDateTime,
                AccId = customerAccId,
                DrAmount = Math.Round(model.TotalAmountWithTax * rate, 4),
                CrAmount = 0,
                RefType = "Invoice",
                RefTrId = model.Id,
                Narration = $"Invoice {model.FullVchNo}",
                BranchId = model.BranchId,
                ProjectId = model.ProjectId,
                ClientId = model.CustomerId
            });

            // 2. Credit: Sales Income, Tax Payable, and COGS/Inventory
            // Step 1: Batch logs and structure aggregation dictionaries
            var incomeGroups = new Dictionary<(int AccId, int ItemId), decimal>();
            // Income, COGS and inventory amounts are summed per account and item, so two lines of
            // the same item on one account produce one journal row.
            var cogsGroups = new Dictionary<(int AccId, int ItemId), decimal>();
            var assetGroups = new Dictionary<(int AccId, int ItemId), decimal>();

            // This invoice's actual per-line stock-out cost (Flow = -1 rows in TblStockLedger),
            // looked up per detail line in the loop below.
            var stockOutValue = await GetPostedValueByDetailAsync(cn, transaction, "Invoice", model.Id, StockFlow.Out);

            // One item lookup per line reads the item's type and its income, COGS and asset
            // accounts. A missing item reads as a default tuple with null accounts, so it adds
            // neither income nor cost.
            foreach (var line in model.Details)
            {
                SqlQuery = "SELECT i.`TypeId`, i.`AccIdIncome`, i.`AccIdCogs`, i.`AccIdAsset`, i.`ItemCost` FROM `TblItem` i WHERE i.`ItemId` = @ItemId;";
                var itemInfo = await cn.QuerySingleOrDefaultAsync<(int? TypeId, int? AccIdIncome, int? AccIdCogs, int? AccIdAsset, decimal ItemCost)>(SqlQuery, new { ItemId = line.ItemId }, transaction);

                // Aggregate Sales Income by [Account, ItemId]
                if (itemInfo.AccIdIncome.HasValue)
                {
                    var key = (itemInfo.AccIdIncome.Value,line.ItemId);
                    // Income is booked before discount: a taxable 90 with a 10 discount credits
                    // 100 here, and the 10 is debited to Discount Allowed below.
                    var lineRevenue = line.LineTaxableAmount + line.TotalDiscount;
                    incomeGroups[key] = incomeGroups.GetValueOrDefault(key) + Math.Round(lineRevenue * rate, 4);
                }

                // Only item types 2 and 3 carry cost. The cost is this invoice's stock-out ledger
                // value for the line, not ItemCost. It is booked only when nonzero, when the line
                // has no delivery-note link, and when both COGS and asset accounts exist. The same
                // amount goes to each side, so these rows balance among themselves.
                if (itemInfo.TypeId == 2 || itemInfo.TypeId == 3)
                {
                    var batchCost = stockOutValue.GetValueOrDefault(line.Id);
                    if (batchCost != 0m)
                    {
                        // Aggregate Cost of Goods Sold (COGS)
                        if (!line.SourceDeliveryNoteDetailId.HasValue && itemInfo.AccIdCogs.HasValue && itemInfo.AccIdAsset.HasValue)
                        {
                            var cogsKey = (itemInfo.AccIdCogs.Value, line.ItemId);
                            cogsGroups[cogsKey] = cogsGroups.GetValueOrDefault(cogsKey) + batchCost;

                            var assetKey = (itemInfo.AccIdAsset.Value, line.ItemId);
                            assetGroups[assetKey] = assetGroups.GetValueOrDefault(assetKey) + batchCost;
                        }
                    }
                }
            }

            // Step 2: Insert/Append Aggregated Sales Income rows
            foreach (var (key, amount) in incomeGroups)
            {
                var (accId,itemId) = key;
                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = accId,
                    CrAmount = amount,
                    RefType = "Invoice",
                    RefTrId = model.Id,
                    Narration = $"Invoice {model.FullVchNo} - Income",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ItemId = itemId,
                    ClientId = model.CustomerId
                });
            }

            // Step 3: Insert/Append Aggregated COGS and Asset Reductions
            foreach (var (key, amount) in cogsGroups)
            {
                var (accId, itemId) = key;
                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = accId,
                    DrAmount = amount,
                    RefType = "Invoice",
                    RefTrId = model.Id,
                    Narration = $"Invoice {model.FullVchNo} - COGS",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ItemId = itemId,
                    ClientId = model.CustomerId
                });
            }
            foreach (var (key,amount) in assetGroups)
            {
                var (accId, itemId) = key;
                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = accId,
                    CrAmount = amount,
                    RefType = "Invoice",
                    RefTrId = model.Id,
                    Narration = $"Invoice {model.FullVchNo} - Inventory",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ItemId = itemId,
                    ClientId = model.CustomerId
                });
            }

            // Tax Payable — grouped by the payable account of each line's tax template.
            var taxGroups = new Dictionary<int, decimal>();
            // Only lines with positive tax are looked up, one query each; a template with no
            // payable account contributes no tax credit.
            foreach (var line in model.Details.Where(l => l.LineTaxAmount > 0))
            {
                SqlQuery = "SELECT `PayableAccId` FROM `TblTaxTemplate` WHERE `Id` = @TaxId;";
                var payableAccId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { TaxId = line.TaxId }, transaction);
                if (payableAccId.HasValue)
                    taxGroups[payableAccId.Value] = taxGroups.GetValueOrDefault(payableAccId.Value) + Math.Round(line.LineTaxAmount * rate, 4);
            }
            foreach (var (accId, amount) in taxGroups)
            {
                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = accId,
                    CrAmount = amount,
                    RefType = "Invoice",
                    RefTrId = model.Id,
                    Narration = $"Invoice {model.FullVchNo} - Tax Payable",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ClientId = model.CustomerId
                });
            }

            // Discount (Debit)
            var lineDiscTotal = model.Details.Sum(l => l.TotalDiscount);
            // Any line discount requires the Discount Allowed account in preferences; the debit is
            // the sum of every line's TotalDiscount.
            if (lineDiscTotal > 0)
            {
                var discAccId = _preferences.AccIdDiscountAllowed ?? throw new InvalidOperationException("Default Discount Allowed account is not configured in Preferences.");

                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = discAccId,
                    DrAmount = Math.Round(lineDiscTotal * rate, 4),
                    RefType = "Invoice",
                    RefTrId = model.Id,
                    Narration = $"Invoice {model.FullVchNo} - Discount",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ClientId = model.CustomerId
                });
            }

            // Round Off
            if (model.RoundOffAmount != 0)
            {
                // A positive round-off is credited and a negative one debited at its absolute
                // value: +0.05 gives Cr 0.05, and -0.05 gives Dr 0.05.
                var roAccId = _preferences.AccIdRoundOff ?? throw new InvalidOperationException("Default Round Off account is not configured in Preferences.");
                var ro = Math.Round(model.RoundOffAmount * rate, 4);
                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = roAccId,
                    DrAmount = ro < 0 ? -ro : 0,
                    CrAmount = ro > 0 ? ro : 0,
                    RefType = "Invoice",
                    RefTrId = model.Id,
                    Narration = $"Invoice {model.FullVchNo} - Round Off",
                    BranchId = model.BranchId,
                    ProjectId = model.ProjectId,
                    ClientId = model.CustomerId
                });
            }

            // Runs last, over the finished row list, with the rate and the round-off account.
            AbsorbConversionResidual(journalRows, rate, _preferences?.AccIdRoundOff, $"Invoice {model.FullVchNo} - Round Off");

            // Writes every collected row inside the caller's transaction.
            await PostJournalEntriesAsync1(cn, transaction, journalRows);
        }

        private async Task SaveDetailsAsync(IDbConnection cn, IDbTransaction transaction, InvoiceMaster model)
        {
            SqlQuery = "SELECT `Id` FROM `TblInvoiceDetail` WHERE `InvoiceId` = @Id;";
            var existingIds = (await cn.QueryAsync<int>(SqlQuery, new { Id = model.Id }, transaction)).ToHashSet();
            var incomingIds = model.Details.Where(d => d.Id > 0).Select(d => d.Id).ToHashSet();
            var toDelete = existingIds.Except(incomingIds).ToList();
            if (toDelete.Any())
            {
                // Source links of the rows being removed are read before the delete, because the
                // resync needs them once the rows are gone.
                SqlQuery = "SELECT `SourceSalesOrderDetailId`, `SourceDeliveryNoteDetailId` FROM `TblInvoiceDetail` WHERE `Id` IN @Ids;";
                var removedSources = (await cn.QueryAsync<(int? SourceSalesOrderDetailId, int? SourceDeliveryNoteDetailId)>(SqlQuery, new { Ids = toDelete }, transaction)).ToList();
                SqlQuery = "DELETE FROM `TblInvoiceDetail` WHERE `Id` IN @Ids;";
                await cn.ExecuteAsync(SqlQuery, new { Ids = toDelete }, transaction);
                // The resync user is UserIdModify, falling back to UserIdAdd on a new invoice.
                await ResyncRemovedSourcesAsync(cn, transaction, removedSources, model.UserIdModify ?? model.UserIdAdd);
            }

            int lineNo = 1;
            foreach (var line in model.Details)
            {
                line.InvoiceId = model.Id;
                line.LineNo = lineNo++;

                if (line.Id > 0 && existingIds.Contains(line.Id))
                {
                    SqlQuery = @"
UPDATE `TblInvoiceDetail` SET
    `LineNo` = @LineNo, `ItemId` = @ItemId, `Description` = @Description, `UnitId` = @UnitId, `WarehouseId` = @WarehouseId, `TaxId` = @TaxId,
    `Qty` = @Qty, `Rate` = @Rate, `DiscRate` = @DiscRate,
    `LineAmount` = @LineAmount, `LineDiscount` = @LineDiscount, `LineAmountAfterDiscount` = @LineAmountAfterDiscount,
    `DocumentDiscountAllocated` = @DocumentDiscountAllocated, `TotalDiscount` = @TotalDiscount,
    `AmountAfterDiscount` = @AmountAfterDiscount, `LineTaxableAmount` = @LineTaxableAmount,
    `LineTaxAmount` = @LineTaxAmount, `LineAmountWithTax` = @LineAmountWithTax,
    `SourceEstimateDetailId` = @SourceEstimateDetailId, `SourceSalesOrderDetailId` = @SourceSalesOrderDetailId,
    `SourceDeliveryNoteDetailId` = @SourceDeliveryNoteDetailId
WHERE `Id` = @Id;";
                    // Dapper binds every @ name straight from the line object, matching by Id
                    // only.
                    await cn.ExecuteAsync(SqlQuery, line, transaction);
                }
                else
                {
                    SqlQuery = @"
INSERT INTO `TblInvoiceDetail`
(`InvoiceId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `WarehouseId`, `TaxId`, `Qty`, `Rate`, `DiscRate`,
 `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, `DocumentDiscountAllocated`, `TotalDiscount`,
 `AmountAfterDiscount`, `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`,
 `SourceEstimateDetailId`, `SourceSalesOrderDetailId`, `SourceDeliveryNoteDetailId`)
VALUES
(@InvoiceId, @LineNo, @ItemId, @Description, @UnitId, @WarehouseId, @TaxId, @Qty, @Rate, @DiscRate,
 @LineAmount, @LineDiscount, @LineAmountAfterDiscount, @DocumentDiscountAllocated, @TotalDiscount,
 @AmountAfterDiscount, @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax,
 @SourceEstimateDetailId, @SourceSalesOrderDetailId, @SourceDeliveryNoteDetailId);
SELECT LAST_INSERT_ID();";
                    int newLineId = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);
                    line.Id = newLineId;
                }
            }
        }

        /// <summary>
        /// Rebuilds converted quantities for the removed lines' sources and recalculates delivery
        /// notes before sales orders, without writing activity log entries.
        /// </summary>
        private async Task ResyncRemovedSourcesAsync(IDbConnection cn, IDbTransaction transaction, List<(int? SourceSalesOrderDetailId, int? SourceDeliveryNoteDetailId)> lines, int userId)
        {
            var (soIds, dnIds) = await SyncSourceLinesAsync(cn, transaction, lines);
            foreach (var dnId in dnIds)
                await RecalculateDnStatusAsync(cn, transaction, dnId, userId);
            foreach (var soId in soIds)
                await RecalculateSoStatusAsync(cn, transaction, soId, userId);
        }

        /// <summary>Rebuilds the converted quantities of the given source lines; returns their sales orders and delivery notes.</summary>
        private async Task<(HashSet<int> SoIds, HashSet<int> DnIds)> SyncSourceLinesAsync(IDbConnection cn, IDbTransaction transaction, IEnumerable<(int? SourceSalesOrderDetailId, int? SourceDeliveryNoteDetailId)> lines)
        {
            var sourceSoIds = new HashSet<int>();
            var sourceDnIds = new HashSet<int>();

            // A delivery-note line that itself came from a sales-order line also adds that sales
            // order, so it is recalculated even when the invoice line had no direct sales-order
            // link; the sets keep each document once.
            foreach (var line in lines)
            {
                if (line.SourceSalesOrderDetailId.HasValue)
                {
                    await SyncSoLineConvertedQtyAsync(cn, transaction, line.SourceSalesOrderDetailId.Value);

                    SqlQuery = "SELECT `SalesOrderId` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                    var soId = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = line.SourceSalesOrderDetailId }, transaction);
                    sourceSoIds.Add(soId);
                }

                if (line.SourceDeliveryNoteDetailId.HasValue)
                {
                    await SyncDnLineConvertedQtyAsync(cn, transaction, line.SourceDeliveryNoteDetailId.Value);

                    SqlQuery = "SELECT `DeliveryNoteId`, `SourceSalesOrderDetailId` FROM `TblDeliveryNoteDetail` WHERE `Id` = @Id;";
                    var dnLine = await cn.QuerySingleAsync<(int DeliveryNoteId, int? SourceSalesOrderDetailId)>(SqlQuery, new { Id = line.SourceDeliveryNoteDetailId }, transaction);
                    sourceDnIds.Add(dnLine.DeliveryNoteId);

                    if (dnLine.SourceSalesOrderDetailId.HasValue)
                    {
                        SqlQuery = "SELECT `SalesOrderId` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                        var soId = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = dnLine.SourceSalesOrderDetailId }, transaction);
                        sourceSoIds.Add(soId);
                    }
                }
            }
            return (sourceSoIds, sourceDnIds);
        }

        /// <summary>Builds the master INSERT/UPDATE params.</summary>
        private object BuildMasterParams(InvoiceMaster m) => new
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
            InvoiceMode = (int)m.InvoiceMode,
            m.SourceEstimateId,
            m.SourceSalesOrderId,
            m.SourceDeliveryNoteId,
            Status = (int)m.Status,
            PaymentStatus = (int)m.PaymentStatus,
            m.Note,
            m.CustomFieldData,
            m.CurrencyId,
            m.ExchangeRate,
            m.PayModeId,
            m.PayTermId,
            m.DueDate,
            m.MasAccId,
            m.VanId,
            m.VanDaySessionId,
            m.TotalAdjustmentTaxable,
            m.TotalAdjustmentTax,
            m.TotalAdjustmentWithTax,
            m.RetentionPercentage,
            m.RetentionAmount,
            m.TotalAmountAfterRetention,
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
            EInvoiceType = m.EInvoiceType is eInvoiceType.Standard or eInvoiceType.Simplified ? (int?)m.EInvoiceType.Value : null,
            m.UserIdAdd,
            m.UserIdModify
        };

        /// <summary>
        /// Expands any incoming detail line that still carries a SalesOrder link (but no
        /// DeliveryNote link) into one InvoiceDetail per DeliveryNote line that references it,
        /// sized to whatever each Delivery Note line still has to invoice; any remainder stays
        /// on the Sales Order line. Batch-tracked items and non-split lines pass through unchanged.
        /// </summary>
        private async Task<List<InvoiceDetail>> ExpandCombinedSoLinesAsync(IDbConnection cn, IDbTransaction transaction, List<InvoiceDetail> incomingDetails)
        {
            var expanded = new List<InvoiceDetail>();

            foreach (var line in incomingDetails)
            {
                // Lines without a sales-order link, or already tied to a delivery-note line, pass
                // through unchanged.
                if (line.SourceSalesOrderDetailId == null || line.SourceDeliveryNoteDetailId != null)
                {
                    expanded.Add(line);
                    continue;
                }

                SqlQuery = "SELECT `TrackingMethod` FROM `TblItem` WHERE `ItemId` = @ItemId;";
                // Lines of batch-tracked items are kept whole, with their sales-order link.
                if (await cn.ExecuteScalarAsync<int>(SqlQuery, new { ItemId = line.ItemId }, transaction) == (int)TrackingMethod.Batch)
                {
                    expanded.Add(line);
                    continue;
                }

                // Returns delivery-note lines that still have quantity for this sales-order line,
                // oldest first, excluding cancelled notes. MySQL lets HAVING filter on the
                // AvailableQty alias without a GROUP BY.
                SqlQuery = @"
SELECT dd.`Id`, (dd.`Qty` - dd.`ConvertedQtyToInvoice`) AS AvailableQty
FROM `TblDeliveryNoteDetail` dd
INNER JOIN `TblDeliveryNoteMaster` dm ON dd.`DeliveryNoteId` = dm.`Id`
WHERE dd.`SourceSalesOrderDetailId` = @SoDetailId AND dm.`Status` <> @DnCancelled
HAVING AvailableQty > 0
ORDER BY dd.`Id` ASC;";
                var availableDnLines = (await cn.QueryAsync<(int Id, decimal AvailableQty)>(SqlQuery, new { SoDetailId = line.SourceSalesOrderDetailId, DnCancelled = (int)DeliveryNoteStatus.Cancelled }, transaction)).ToList();

                // Fills delivery-note lines in order. Qty 10 against available 4 and 3 yields
                // lines of 4 and 3, each linked to its delivery-note line, and 3 left on the
                // sales-order line. A line with Qty 0 or less produces no output lines at all.
                var remaining = line.Qty;
                foreach (var dn in availableDnLines)
                {
                    if (remaining <= 0)
                        break;
                    var chunk = Math.Min(dn.AvailableQty, remaining);
                    if (chunk <= 0) continue;

                    // Split lines link only to the delivery-note line and carry Id 0. On an edit,
                    // the previously stored row therefore falls out of the id match and is
                    // deleted, and new rows are inserted.
                    expanded.Add(BuildSplitLine(line, chunk, null, dn.Id));
                    remaining -= chunk;
                }

                if (remaining > 0)
                    expanded.Add(BuildSplitLine(line, remaining, line.SourceSalesOrderDetailId, null));
            }

            // Renumbered because splitting can change the line count; validation renumbers again
            // later.
            int lineNo = 1;
            foreach (var line in expanded)
                line.LineNo = lineNo++;

            return expanded;
        }

        /// <summary>
        /// Scales every amount of the incoming line by qty / its Qty and rounds each to 4 decimals.
        /// Example: Qty 10, LineAmount 100, LineTaxAmount 15 and split qty 4 give ratio 0.4, so 40
        /// and 6. Rounded chunks can differ from the unsplit figures in the last decimal. Fields
        /// not listed, such as WarehouseId and SourceEstimateDetailId, keep their defaults on the
        /// new line.
        /// </summary>
        private InvoiceDetail BuildSplitLine(InvoiceDetail original, decimal qty, int? sourceSoDetailId, int? sourceDnDetailId)
        {
            var ratio = original.Qty == 0 ? 0 : qty / original.Qty;
            return new InvoiceDetail
            {
                Id = 0,
                ItemId = original.ItemId,
                ItemName = original.ItemName,
                Description = original.Description,
                UnitId = original.UnitId,
                TaxId = original.TaxId,
                TaxName = original.TaxName,
                Qty = qty,
                Rate = original.Rate,
                DiscRate = original.DiscRate,
                LineAmount = Math.Round(original.LineAmount * ratio, 4),
                LineDiscount = Math.Round(original.LineDiscount * ratio, 4),
                LineAmountAfterDiscount = Math.Round(original.LineAmountAfterDiscount * ratio, 4),
                DocumentDiscountAllocated = Math.Round(original.DocumentDiscountAllocated * ratio, 4),
                TotalDiscount = Math.Round(original.TotalDiscount * ratio, 4),
                AmountAfterDiscount = Math.Round(original.AmountAfterDiscount * ratio, 4),
                LineTaxableAmount = Math.Round(original.LineTaxableAmount * ratio, 4),
                LineTaxAmount = Math.Round(original.LineTaxAmount * ratio, 4),
                LineAmountWithTax = Math.Round(original.LineAmountWithTax * ratio, 4),
                SourceSalesOrderDetailId = sourceSoDetailId,
                SourceDeliveryNoteDetailId = sourceDnDetailId
            };
        }

        /// <summary>
        /// Stops an invoice from taking more from a sales-order line than remains. Used quantity is
        /// the line's delivery-note plus direct-invoice converted quantity. On edit, the quantity
        /// this invoice has stored against the line is subtracted, then all incoming lines on that
        /// sales-order line are added. Example: SO qty 10, converted 3 + 5 with 5 stored by this
        /// invoice. Editing to 6 gives 3 + 6 = 9 and passes; editing to 8 gives 11 and throws with
        /// 7 remaining.
        /// </summary>
        private async Task ValidateSoQuantitiesAsync(IDbConnection cn, IDbTransaction transaction, InvoiceMaster model, int? excludeSelfId)
        {
            var soLines = model.Details.Where(l => l.SourceSalesOrderDetailId.HasValue);
            foreach (var line in soLines)
            {
                SqlQuery = @"SELECT `Qty`, `ConvertedQtyToDN`, `ConvertedQtyToDirectInvoice` FROM `TblSalesOrderDetail` WHERE `Id` = @Id;";
                // A sales-order line that cannot be found reads as all zeros, so any positive
                // quantity throws with 0 remaining.
                var soLine = await cn.QuerySingleOrDefaultAsync<(decimal Qty, decimal ConvertedQtyToDN, decimal ConvertedQtyToDirectInvoice)>(SqlQuery, new { Id = line.SourceSalesOrderDetailId }, transaction);
                var pooled = soLine.ConvertedQtyToDN + soLine.ConvertedQtyToDirectInvoice;
                if (excludeSelfId.HasValue)
                {
                    SqlQuery = @"SELECT COALESCE(SUM(id.`Qty`), 0) FROM `TblInvoiceDetail` id WHERE id.`SourceSalesOrderDetailId` = @SoDetailId AND id.`InvoiceId` = @SelfId;";
                    var selfCount = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { SoDetailId = line.SourceSalesOrderDetailId, SelfId = excludeSelfId }, transaction);
                    pooled -= selfCount;
                }
                // The comparison totals all incoming lines on the same sales-order line, so chunks
                // are checked together; the message shows the current line's quantity.
                if (pooled + model.Details.Where(d => d.SourceSalesOrderDetailId == line.SourceSalesOrderDetailId).Sum(d => d.Qty) > soLine.Qty)
                {
                    var remaining = soLine.Qty - pooled;
                    throw new InvalidOperationException($"Cannot invoice {line.Qty:N2} of '{line.ItemName}' — only {remaining:N2} remaining on the source Sales Order line.");
                }
            }
        }

        /// <summary>
        /// Same rule for delivery-note lines against their ConvertedQtyToInvoice. Example: DN qty 5
        /// with 5 invoiced, 2 of them by this invoice, and 3 incoming: 3 + 3 = 6 exceeds 5 and
        /// throws with 2 remaining.
        /// </summary>
        private async Task ValidateDnQuantitiesAsync(IDbConnection cn, IDbTransaction transaction, InvoiceMaster model, int? excludeSelfId)
        {
            var dnLines = model.Details.Where(l => l.SourceDeliveryNoteDetailId.HasValue);
            foreach (var line in dnLines)
            {
                SqlQuery = @"SELECT `Qty`, `ConvertedQtyToInvoice` FROM `TblDeliveryNoteDetail` WHERE `Id` = @Id;";
                var dnLine = await cn.QuerySingleOrDefaultAsync<(decimal Qty, decimal ConvertedQtyToInvoice)>(SqlQuery, new { Id = line.SourceDeliveryNoteDetailId }, transaction);
                var alreadyInvoiced = dnLine.ConvertedQtyToInvoice;
                if (excludeSelfId.HasValue)
                {
                    SqlQuery = @"SELECT COALESCE(SUM(id.`Qty`), 0) FROM `TblInvoiceDetail` id WHERE id.`SourceDeliveryNoteDetailId` = @DnDetailId AND id.`InvoiceId` = @SelfId;";
                    var selfCount = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { DnDetailId = line.SourceDeliveryNoteDetailId, SelfId = excludeSelfId }, transaction);
                    alreadyInvoiced -= selfCount;
                }
                if (alreadyInvoiced + model.Details.Where(d => d.SourceDeliveryNoteDetailId == line.SourceDeliveryNoteDetailId).Sum(d => d.Qty) > dnLine.Qty)
                {
                    var remaining = dnLine.Qty - alreadyInvoiced;
                    throw new InvalidOperationException($"Cannot invoice {line.Qty:N2} of '{line.ItemName}' — only {remaining:N2} remaining on the source Delivery Note line.");
                }
            }
        }

        /// <summary>
        /// Runs after the detail rows are saved. It resyncs every line's sources, recalculates
        /// delivery notes then sales orders, and logs each affected document once as invoiced via
        /// this voucher number.
        /// </summary>
        private async Task UpdateSourceDocumentsAndRecalculateAsync(IDbConnection cn, IDbTransaction transaction, InvoiceMaster model)
        {
            // Group source docs to recalculate
            var (sourceSoIds, sourceDnIds) = await SyncSourceLinesAsync(cn, transaction,
                model.Details.Select(l => (l.SourceSalesOrderDetailId, l.SourceDeliveryNoteDetailId)));

            // Recalculate DN statuses
            foreach (var dnId in sourceDnIds)
            {
                await RecalculateDnStatusAsync(cn, transaction, dnId, model.UserIdAdd);
                await ActivityLogHelper.LogAsync(cn, transaction, "DeliveryNote", dnId, "ConvertedToInvoice", $"Invoiced via {model.FullVchNo}.", model.UserIdAdd);
            }

            // Recalculate SO statuses
            foreach (var soId in sourceSoIds)
            {
                await RecalculateSoStatusAsync(cn, transaction, soId, model.UserIdAdd);
                await ActivityLogHelper.LogAsync(cn, transaction, "SalesOrder", soId, "ConvertedToInvoice", $"Invoiced via {model.FullVchNo}.", model.UserIdAdd);
            }
        }

        /// <summary>
        /// Enforces the customer's cash and credit permissions and credit limit, for Open invoices
        /// only. A stored invoice may keep its mode: one stored in status 2 or 5 with mode 1 stays
        /// allowed as cash even if the customer no longer allows cash, and likewise mode 2 for
        /// credit. Amounts are in base currency, total times exchange rate. Returns null within
        /// limits, an override note when permitted, and otherwise throws
        /// CreditLimitExceededException.
        /// </summary>
        private async Task<string?> EnsureCustomerCreditAsync(IDbConnection cn, IDbTransaction transaction, InvoiceMaster model)
        {
            if (model.Status != InvoiceStatus.Open)
                return null;

            (int Mode, int Status, decimal Amount)? before = model.Id <= 0
                ? null
                : await cn.QuerySingleOrDefaultAsync<(int Mode, int Status, decimal Amount)?>(
                    "SELECT `InvoiceMode`, `Status`, `TotalAmountWithTax` * `ExchangeRate` FROM `TblInvoiceMaster` WHERE `Id` = @Id;",
                    new { Id = model.Id }, transaction);
            // A new invoice has no stored row, so before is null and both mode flags stay false.
            var isOpen = before is (_, 2, _) or (_, 5, _);
            var wasCredit = isOpen && before.Value.Mode == 2;
            var wasCash = isOpen && before.Value.Mode == 1;

            // Passes this invoice's id as excludeInvoiceId only when it is already stored; a
            // customer with no position throws.
            var position = await CustomerCreditHelper.GetPositionAsync(cn, transaction, model.CustomerId, excludeInvoiceId: model.Id <= 0 ? null : model.Id)
                ?? throw new InvalidOperationException("Customer not found.");
            if (model.InvoiceMode == InvoiceMode.Cash)
            {
                if (!position.AllowCashInvoice && !wasCash)
                    throw new InvalidOperationException($"Cash invoices are not allowed for {position.CustomerName}. Make a credit invoice, or turn on 'Allow Cash Invoice' for the customer.");
                return null;
            }
            if (!position.AllowCreditInvoice && !wasCredit)
                throw new InvalidOperationException($"Credit invoices are not allowed for {position.CustomerName}. Make a cash invoice, or turn on 'Allow Credit Invoice' for the customer.");

            var amountBase = model.TotalAmountWithTax * model.ExchangeRate;
            // For an existing credit invoice only the change counts: a stored 1,000 raised to
            // 1,200 gives a delta of 200. For new credit the delta is the full amount.
            var delta = wasCredit ? amountBase - before!.Value.Amount : amountBase;
            var problems = CustomerCreditHelper.LimitProblems(position, amountBase, delta, isNewCredit: !wasCredit);
            if (problems.Count == 0)
                return null;

            var userId = model.Id <= 0 ? model.UserIdAdd : (model.UserIdModify ?? default);
            // Override needs both the model's OverrideCreditLimit flag and a pass from
            // IsUserAuthorizeAsync on CustomerMaster with RightType.View; the returned note is
            // logged as CreditLimitOverride.
            var canOverride = model.OverrideCreditLimit && await IsUserAuthorizeAsync(userId, AppActivity.CustomerMaster, RightType.View);
            if (canOverride)
                return "Posted over the credit limit (override). " + string.Join(" ", problems);
            // Problems are joined into one message; when an override was requested but refused, a
            // sentence says the user is not authorised.
            throw new CreditLimitExceededException(string.Join(" ", problems) + (model.OverrideCreditLimit ? " You are not authorised to override the credit limit." : ""));
        }

        /// <summary>
        /// Checks rights, required fields and lines, loads preferences, applies warehouse rules,
        /// computes totals and, for non-draft invoices, sets the header account. It is public and
        /// also the validation step of AddAsync and UpdateAsync; it returns true or throws. The
        /// stored invoice is read through GetByIdAsync on its own connection, outside the caller's
        /// transaction.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(InvoiceMaster model)
        {
            InvoiceMaster? existingdata = null;
            if (model.Id > 0)
            {
                // Get existing data for permission validation
                existingdata = await GetByIdAsync(model.Id);
            }

            // New invoices need the Add right. Edits need Modify, or the own-draft allowance, or
            // ModifyOneDay while the invoice is at most 24 hours old by CreatedAt against UTC now.
            // An invoice created 20 hours ago passes with ModifyOneDay; one created 30 hours ago
            // throws. An unknown stored invoice without Modify also throws.
            if (model.Id < 1)
            {
                if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.Invoice, RightType.Add))
                    throw new UnauthorizedAccessException("Not authorised to create invoices");
            }
            else
            {
                if (model.UserIdModify == null)
                    throw new ArgumentNullException("Invalid user");

                var isAuthorized = await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.Invoice, RightType.Modify);
                if (!isAuthorized)
                {
                    isAuthorized = await CanEditOwnDraftAsync(model.UserIdModify.Value, AppActivity.Invoice, "TblInvoiceMaster", model.Id);
                }

                if (!isAuthorized)
                {
                    if (existingdata != null && (DateTime.UtcNow - existingdata.CreatedAt) <= TimeSpan.FromHours(24))
                    {
                        if (!await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.Invoice, RightType.ModifyOneDay))
                            throw new UnauthorizedAccessException("Not authorised to modify this invoice");
                    }

                    else
                        throw new UnauthorizedAccessException("Not authorised to modify this invoice after 24 hours. Modify right is required.");
                }
            }

            // Base-class item validation receives the stored invoice for comparison; it is null
            // for new invoices.
            await base.ValidateAndOptimizeItemBasedTransactionAsync(model, existingdata);

            if (model.CustomerId <= 0)
                throw new InvalidOperationException("Customer is required.");

            // Checked after the line split, so these are the expanded lines.
            if (!model.Details.Any())
                throw new InvalidOperationException("At least one item line is required.");

            // Credit invoices need a payment term, and cash invoices a payment mode.
            if (model.InvoiceMode == InvoiceMode.Credit && model.PayTermId == null)
                throw new InvalidOperationException("Payment Term is required for Credit invoices.");

            if (model.InvoiceMode == InvoiceMode.Cash && model.PayModeId == null)
                throw new InvalidOperationException("Payment Mode is required for Cash invoices.");

            // Warehouse is optional only when the whole invoice is sourced from a delivery note.
            if (model.SourceDeliveryNoteId == null && model.WarehouseId <= 0)
                throw new InvalidOperationException("Warehouse is required when this Invoice is not sourced from a Delivery Note.");

            int lineNo = 1;
            // Every line needs an item and a positive quantity; numbering restarts at 1.
            foreach (var line in model.Details)
            {
                if (line.ItemId <= 0) throw new InvalidOperationException("Each line must have an item selected.");
                if (line.Qty <= 0) throw new InvalidOperationException("Line quantity must be greater than zero.");
                line.LineNo = lineNo++;
            }

            // Get preference
            _preferences = await GetPreferencesAsync();
            if (_preferences == null)
                throw new InvalidOperationException("Fiscal preferences are not configured!, Go to settings and configure first.");

            // Warehouse rules apply only to lines without a delivery-note link, the same lines
            // that post stock-out. The acting user is the adder, or the modifier on edit.
            await ApplyLineWarehouseRulesAsync(model.Details, model.BranchId, model.WarehouseId, model.Id <= 0 ? model.UserIdAdd : (model.UserIdModify ?? default), _preferences, _userAccessRepo, line => !line.SourceDeliveryNoteDetailId.HasValue);
            // Calculate totals
            CalculateTotals(model, _preferences);

            // Validate AR account for credit invoices
            if (model.Status != InvoiceStatus.Draft)
            {
                // Non-draft credit sales always get the receivables account from preferences,
                // replacing any MasAccId sent. Cash sales keep a given account; without one they
                // use undeposited funds and are marked Paid, and a missing preference throws.
                if (model.InvoiceMode == InvoiceMode.Credit)
                {
                    var arAccId = _preferences.AccIdReceivable ?? throw new InvalidOperationException("Default Accounts Receivable account is not configured in Preferences.");
                    model.MasAccId = arAccId;
                }
                else
                {
                    if (model.MasAccId == null)
                    {
                        model.MasAccId = _preferences.AccIdUndepositedFunds;
                        model.PaymentStatus = PaymentStatus.Paid;
                        if (model.MasAccId == null)
                            throw new InvalidOperationException("Invalid Deposit Account!");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// In the add and update paths validation has already loaded preferences, so this fetches
        /// them only when they are still null.
        /// </summary>
        private async Task ApplyRoundOffAsync(InvoiceMaster model)
        {
            if (_preferences == null) _preferences = await GetPreferencesAsync();
            ApplyRoundOff(model, _preferences);
        }

        /// <summary>
        /// Same query and result as GetAllByClientAsync, selected by customer id.
        /// </summary>
        public async Task<IEnumerable<InvoiceMaster>> GetAllAsync(int CustomerId)
        {
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id` WHERE m.CustomerId=@CustomerId
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<InvoiceMaster>(SqlQuery, new { CustomerId });
        }

        private const string ItemSalesHistorySelect = @"
SELECT m.`Id` AS InvoiceId, m.`FullVchNo`, m.`VchDateTime`, m.`CustomerId`, c.`ClientName` AS CustomerName,
       d.`UnitId`, u.`Name` AS UnitName, d.`Qty`, d.`Rate`, d.`DiscRate`, cur.`Code` AS CurrencyCode
FROM `TblInvoiceDetail` d
INNER JOIN `TblInvoiceMaster` m ON d.`InvoiceId` = m.`Id`
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblUnits` u ON d.`UnitId` = u.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
WHERE d.`ItemId` = @ItemId
  AND m.`Status` IN @Statuses
  AND m.`BranchId` IN @BranchIds
  AND {0}
ORDER BY m.`VchDateTime` DESC, m.`Id` DESC
LIMIT @Limit;";

        /// <summary>
        /// Last few invoice lines for the given item, split into this customer's own history and
        /// every other customer's. Trust is never relaxed here — results are still confined to
        /// the caller's accessible branches.
        /// </summary>
        public async Task<ItemSalesHistory> GetItemSalesHistoryAsync(int itemId, int customerId, List<int> accessibleBranchIds, int limit)
        {
            // Returns an empty result without querying when the item id is not positive or no
            // branches are accessible.
            var result = new ItemSalesHistory();
            if (itemId <= 0 || !accessibleBranchIds.Any())
                return result;

            // One parameter object feeds both queries; only invoices in Open or FullySettled
            // status count.
            var parameters = new
            {
                ItemId = itemId,
                CustomerId = customerId,
                Statuses = new[] { (int)InvoiceStatus.Open, (int)InvoiceStatus.FullySettled },
                BranchIds = accessibleBranchIds,
                Limit = limit
            };

            // Two queries, each limited separately: with limit 5, up to 5 rows come back for this
            // customer and up to 5 for everyone else.
            result.SameCustomer = (await GetDataListAsync<ItemSalesHistoryRow>(
                string.Format(ItemSalesHistorySelect, "m.`CustomerId` = @CustomerId"), parameters)).ToList();
            result.OtherCustomers = (await GetDataListAsync<ItemSalesHistoryRow>(
                string.Format(ItemSalesHistorySelect, "m.`CustomerId` <> @CustomerId"), parameters)).ToList();

            return result;
        }

        /// <summary>
        /// Totals this detail line's stock-out ledger rows per batch identity, returning the summed
        /// BaseQty as RemainingQty. Rows are ordered by expiry ascending, and MySQL puts a NULL
        /// ExpiryDate first.
        /// </summary>
        public async Task<List<BatchAllocation>> GetConsumedBatchesAsync(int invoiceDetailId)
        {
            SqlQuery = @"
SELECT `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`,
       SUM(`BaseQty`) AS RemainingQty
FROM `TblStockLedger`
WHERE `RefType` = 'Invoice' AND `RefDtlId` = @InvoiceDetailId AND `Flow` = -1
GROUP BY `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`
ORDER BY `ExpiryDate` ASC;";
            return (await GetDataListAsync<BatchAllocation>(SqlQuery, new { InvoiceDetailId = invoiceDetailId })).ToList();
        }
    }
}
