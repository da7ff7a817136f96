/*
 * Stores and reads customer payments that settle sales invoices and customer opening balances, and
 * keeps invoice payment status, customer credit and the ledger in step with them. Add, update and
 * cancel each validate first, then open one connection and one transaction, lock the rows they
 * change with FOR UPDATE, and roll back everything on any failure. Add and update share one
 * pipeline. Validate loads preferences and normalizes the header. PrepareAllocationsAsync checks
 * each line against its locked source and works out the adjusted, write-off and excess amounts.
 * PostPaymentAsync then writes the detail rows, the credit records and the journal. Update first
 * undoes the stored effects, so the new figures are checked against balances that no longer count
 * this payment.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using System.Data;
using CommonModels = FiscalApp.Models.CommonModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    public class CustomerPaymentRepository : ItemTransactionRepoBase, ICustomerPaymentRepository
    {
        /// <summary>
        /// Validate loads these preferences at the start of each add or update.
        /// PrepareAllocationsAsync and PostJournalAsync read them later in the same call for the
        /// receivable, excess income and exchange gain/loss accounts, and Validate itself reads the
        /// discount allowed account, so Validate must run first.
        /// </summary>
        protected CommonModels.Preference? preference;

        /// <summary>
        /// Shared header projection for lists and single reads. The customer, branch, payment mode,
        /// deposit account and currency joins are INNER, so a payment comes back only when all five
        /// rows exist. The bank charges account, write-off account and group receipt are optional
        /// and come back null when unset.
        /// </summary>
        private const string MasterSelect = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, c.`Email` AS CustomerEmail,
       b.`Name` AS BranchName, pm.`ModeName` AS PayModeName, a.`AccName` AS DepositAccName, cur.`Code` AS CurrencyCode,
       bca.`AccName` AS BankChargesAccName, woa.`AccName` AS WriteOffAccName, gr.`FullVchNo` AS GroupReceiptFullVchNo
FROM `TblCustomerPaymentMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblPaymentMode` pm ON m.`PayModeId` = pm.`Id`
INNER JOIN `TblAccount` a ON m.`DepositAccId` = a.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
LEFT JOIN `TblAccount` bca ON m.`BankChargesAccId` = bca.`Id`
LEFT JOIN `TblAccount` woa ON m.`WriteOffAccId` = woa.`Id`
LEFT JOIN `TblGroupReceiptMaster` gr ON m.`GroupReceiptId` = gr.`Id`";

        /// <summary>
        /// Passes the tenant context and the item and unit repositories to the base class. Apart
        /// from preference, this class keeps no state of its own.
        /// </summary>
        public CustomerPaymentRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo, IMasterRepository<Unit> unitRepo)
            : base(tenantContext, itemRepo, unitRepo) { }

        ////// Queries ////////////////////////////////////////////////////////////////

        public async Task<IEnumerable<CustomerPaymentMaster>> GetAllAsync(int customerId = 0)
        {
            // A customerId of 0 matches every customer; any other value limits the list to that
            // customer. The newest voucher date comes first.
            SqlQuery = MasterSelect + @"
WHERE (@CustomerId = 0 OR m.`CustomerId` = @CustomerId)
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<CustomerPaymentMaster>(SqlQuery, new { CustomerId = customerId });
        }

        public async Task<CustomerPaymentMaster?> GetByIdAsync(int id)
        {
            SqlQuery = MasterSelect + @"
WHERE m.`Id` = @Id;";
            var master = await GetDataSingleAsync<CustomerPaymentMaster>(SqlQuery, new { Id = id });
            // A missing header returns null without loading any detail lines.
            if (master == null)
                return null;

            // Each line points at either an invoice or an opening balance, so the COALESCEs take
            // the voucher number, date and amount from whichever join matched. DueDate exists only
            // on invoices. InvoiceAmount falls back to 0 when neither row is found.
            SqlQuery = @"
SELECT d.*,
       COALESCE(i.`FullVchNo`, ob.`FullVchNo`) AS InvoiceFullVchNo,
       COALESCE(i.`VchDateTime`, ob.`VchDateTime`) AS InvoiceDate,
       i.`DueDate`,
       COALESCE(i.`TotalAmountWithTax`, ob.`Amount`, 0) AS InvoiceAmount
FROM `TblCustomerPaymentDetail` d
LEFT JOIN `TblInvoiceMaster` i ON d.`InvoiceId` = i.`Id`
LEFT JOIN `TblCustomerOpeningBalance` ob ON d.`OpeningBalanceId` = ob.`Id`
WHERE d.`PaymentId` = @Id;";
            master.Allocations = (await GetDataListAsync<CustomerPaymentDetail>(SqlQuery, new { Id = id })).ToList();

            // Detail rows carry no customer columns of their own, so the header's name and code
            // are copied onto every allocation.
            foreach (var alloc in master.Allocations)
            {
                alloc.CustomerName = master.CustomerName;
                alloc.CustomerCode = master.CustomerCode;
            }

            return master;
        }

        /// <summary>
        /// Customer dues for the picker. <paramref name="excludePaymentId"/> > 0 brings back invoices that
        /// are already fully settled but were touched by that payment, so they show up as unpaid when the
        /// payment is being corrected. A remainder under half a cent is rounding, not a due amount.
        /// </summary>
        public Task<IEnumerable<InvoiceDueDto>> GetUnpaidDueItemsAsync(int customerId, int excludePaymentId = 0)
            => GetDueItemsAsync(new[] { customerId }, excludePaymentId > 0 ? new[] { excludePaymentId } : []);

        /// <summary>
        /// Open invoices and opening balances for the selected customers with the amount still left to
        /// settle on each. Lines of <paramref name="excludePaymentIds"/> are not counted as settlements, so
        /// the rows of a payment being edited show as unpaid again.
        /// </summary>
        protected async Task<IEnumerable<InvoiceDueDto>> GetDueItemsAsync(IEnumerable<int> customerIds, IEnumerable<int> excludePaymentIds)
        {
            var ids = customerIds.ToList();
            // With no customers the method returns an empty result and runs no query.
            if (ids.Count == 0)
                return Enumerable.Empty<InvoiceDueDto>();

            // Gives the IN list at least one element. With no payment to exclude it holds just 0,
            // so lines are left out only for a payment whose id is 0.
            var exclude = excludePaymentIds.DefaultIfEmpty(0).ToList();

            // The query has two halves of the same shape joined by UNION ALL, one for invoices and
            // one for opening balances. DueAmount is the document total minus lines of
            // non-cancelled payments, minus PDC receipt lines whose receipt status is 1 or 2. The
            // cancelled filter sits in the LEFT JOIN, so a cancelled payment's line finds no pm
            // row and adds 0. Example: a total of 1,000 with live payments of 400 and PDC of 100
            // leaves 500. A document already marked paid is kept only when an excluded payment has
            // a line on it.
            SqlQuery = @"
SELECT
    i.`Id`, 'Invoice' AS SourceType, i.`FullVchNo`, i.`VchDateTime`, i.`DueDate`, i.`CurrencyId`, i.`TotalAmountWithTax` AS InvoiceAmount,
    i.`CustomerId`, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
    i.`TotalAmountWithTax`
        - COALESCE(SUM(CASE WHEN pm.`Id` IS NOT NULL AND d.`PaymentId` NOT IN @ExcludeIds THEN d.`PayAmount` ELSE 0 END), 0)
        - COALESCE((SELECT SUM(pd.PayAmount) FROM TblPDCReceiptDetail pd
                    INNER JOIN TblPDCReceipt p ON pd.PDCReceiptId = p.Id
                    WHERE pd.InvoiceId = i.Id AND p.Status IN (1,2)), 0) AS DueAmount
FROM `TblInvoiceMaster` i
INNER JOIN `TblClient` c ON i.`CustomerId` = c.`Id`
LEFT JOIN `TblCustomerPaymentDetail` d ON i.`Id` = d.`InvoiceId`
LEFT JOIN `TblCustomerPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
WHERE i.`CustomerId` IN @CustomerIds
  AND i.`Status` = @Open
  AND (i.`PaymentStatus` <> @Paid
       OR EXISTS (SELECT 1 FROM `TblCustomerPaymentDetail` x WHERE x.`PaymentId` IN @ExcludeIds AND x.`InvoiceId` = i.`Id`))
GROUP BY i.`Id`, i.`FullVchNo`, i.`VchDateTime`, i.`DueDate`, i.`CurrencyId`, i.`TotalAmountWithTax`, i.`CustomerId`, c.`ClientName`, c.`ClientCode`
HAVING DueAmount >= 0.005 -- a remainder under half a cent (totals carry 4 decimals) is not due

UNION ALL

SELECT
    ob.`Id`, 'OpeningBalance' AS SourceType, ob.`FullVchNo`, ob.`VchDateTime`, NULL AS DueDate, ob.`CurrencyId`, ob.`Amount` AS InvoiceAmount,
    ob.`CustomerId`, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
    ob.`Amount`
        - COALESCE(SUM(CASE WHEN pm.`Id` IS NOT NULL AND d.`PaymentId` NOT IN @ExcludeIds THEN d.`PayAmount` ELSE 0 END), 0)
        - COALESCE((SELECT SUM(pd.PayAmount) FROM TblPDCReceiptDetail pd
                    INNER JOIN TblPDCReceipt p ON pd.PDCReceiptId = p.Id
                    WHERE pd.OpeningBalanceId = ob.Id AND p.Status IN (1,2)), 0) AS DueAmount
FROM `TblCustomerOpeningBalance` ob
INNER JOIN `TblClient` c ON ob.`CustomerId` = c.`Id`
LEFT JOIN `TblCustomerPaymentDetail` d ON ob.`Id` = d.`OpeningBalanceId`
LEFT JOIN `TblCustomerPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
WHERE ob.`CustomerId` IN @CustomerIds
  AND ob.`Status` = 1
  AND (ob.`PaymentStatus` <> @Paid
       OR EXISTS (SELECT 1 FROM `TblCustomerPaymentDetail` x WHERE x.`PaymentId` IN @ExcludeIds AND x.`OpeningBalanceId` = ob.`Id`))
GROUP BY ob.`Id`, ob.`FullVchNo`, ob.`VchDateTime`, ob.`CurrencyId`, ob.`Amount`, ob.`CustomerId`, c.`ClientName`, c.`ClientCode`
HAVING DueAmount >= 0.005 -- a remainder under half a cent (totals carry 4 decimals) is not due

ORDER BY VchDateTime ASC;";
            // Status values go in as ints, so the SQL compares them against the stored numbers.
            // Dapper expands CustomerIds and ExcludeIds into IN lists.
            return await GetDataListAsync<InvoiceDueDto>(SqlQuery, new
            {
                CustomerIds = ids,
                ExcludeIds = exclude,
                Paid = (int)PaymentStatus.Paid,
                Open = (int)SalesInvoiceStatus.Open,
                Cancelled = (int)CustomerPaymentStatus.Cancelled
            });
        }

        public async Task<IEnumerable<CustomerOpenCreditDto>> GetOpenCreditsAsync(int customerId, bool openOnly = true)
        {
            // Both LEFT JOINs carry the source type in their ON clause, so at most one of them
            // matches. The COALESCEs then take the voucher number and date from the overpayment
            // receipt or from the credit note. SourceTrId must be positive. With openOnly true
            // only credits with RemainingAmount above zero are returned; with false, used-up
            // credits come back too. The oldest credit id comes first.
            SqlQuery = @"
SELECT cc.`Id`, cc.`SourceType`, cc.`SourceTrId`, cc.`Amount`, cc.`RemainingAmount`, cc.`CreatedAt`,
       COALESCE(cp.`FullVchNo`, cn.`FullVchNo`) AS SourceFullVchNo,
       COALESCE(cp.`VchDateTime`, cn.`VchDateTime`) AS SourceDate
FROM `TblCustomerCredit` cc
LEFT JOIN `TblCustomerPaymentMaster` cp ON cc.`SourceType` = @OverPayment AND cp.`Id` = cc.`SourceTrId`
LEFT JOIN `TblCreditNoteMaster` cn ON cc.`SourceType` = @CreditNote AND cn.`Id` = cc.`SourceTrId`
WHERE cc.`CustomerId` = @CustomerId AND cc.`SourceTrId` > 0 AND (@OpenOnly = 0 OR cc.`RemainingAmount` > 0)
ORDER BY cc.`Id` ASC;";
            // openOnly is passed as 1 or 0 for the SQL test, and the two source types as their int
            // values.
            return await GetDataListAsync<CustomerOpenCreditDto>(SqlQuery, new
            {
                CustomerId = customerId,
                OpenOnly = openOnly ? 1 : 0,
                OverPayment = (int)CreditSourceType.OverPayment,
                CreditNote = (int)CreditSourceType.CreditNote
            });
        }
        ////// Add

        public async Task<bool> AddAsync(CustomerPaymentMaster model)
        {
            // Requires the Add right on invoice receipts for the creating user. The check runs
            // before any connection is opened.
            if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.InvoiceReceipt, RightType.Add))
                throw new UnauthorizedAccessException("Not authorised to receive payments");

            // Validate normalizes the model, fills fallback accounts, forces Posted status and
            // loads preference, and the rest of this method relies on all of that.
            await Validate(model);

            if (preference == null)
                throw new Exception("Failed to fetch preference");

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
                cn.Open();

            using IDbTransaction transaction = cn.BeginTransaction();
            // Everything below runs on one transaction. Any exception rolls back the statements
            // issued on it and is rethrown, wrapped with the same message.
            try
            {
                // The voucher number is assigned first because the log texts and journal
                // narrations written later use FullVchNo.
                var (voucherNo, fullVoucherNo) = await AssignVoucherNoAsync(cn, transaction,
                    (int)NRTransactionTypes.CustomerPayment, "TblCustomerPaymentMaster", "VchNo");

                model.VchTypeId = (int)NRTransactionTypes.CustomerPayment;
                model.VchNo = voucherNo;
                model.FullVchNo = fullVoucherNo;

                // This call must come before the master insert. It sets AmountAdjusted,
                // WriteOffAmount and ExcessAmount and may clear ExcessToIncome, and the insert
                // stores all of these. It also keeps each settled invoice or opening balance row
                // locked until commit.
                var (sources, baseCreditApplied) = await PrepareAllocationsAsync(cn, transaction, model);

                SqlQuery = @"
INSERT INTO `TblCustomerPaymentMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `CustomerId`, `PayModeId`, `DepositAccId`,
 `CurrencyId`, `ExchangeRate`, `AmountReceived`, `CreditApplied`, `AmountAdjusted`, `ExcessAmount`, `ExcessToIncome`, `Status`, `Note`,
 `RefNo`, `RefDate`, `DrawerBank`, `BankCharges`, `BankChargesAccId`, `WriteOffAmount`, `WriteOffAccId`,
 `VanId` , `VanDaySessionId`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @CustomerId, @PayModeId, @DepositAccId,
 @CurrencyId, @ExchangeRate, @AmountReceived, @CreditApplied, @AmountAdjusted, @ExcessAmount, @ExcessToIncome, @Status, @Note,
 @RefNo, @RefDate, @DrawerBank, @BankCharges, @BankChargesAccId, @WriteOffAmount, @WriteOffAccId,
 @VanId, @VanDaySessionId, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                // LAST_INSERT_ID in the same batch returns the new master id. That id must be
                // known before the details, credit rows and journal lines are written, because
                // they all reference it.
                int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.VchTypeId,
                    model.VchNo,
                    model.FullVchNo,
                    model.VchDateTime,
                    model.BranchId,
                    model.CustomerId,
                    model.PayModeId,
                    model.DepositAccId,
                    model.CurrencyId,
                    model.ExchangeRate,
                    model.AmountReceived,
                    model.CreditApplied,
                    model.AmountAdjusted,
                    model.ExcessAmount,
                    model.ExcessToIncome,
                    Status = (int)model.Status,
                    model.Note,
                    model.RefNo,
                    model.RefDate,
                    model.DrawerBank,
                    model.BankCharges,
                    model.BankChargesAccId,
                    model.WriteOffAmount,
                    model.WriteOffAccId,
                    model.VanId,
                    model.VanDaySessionId,
                    model.UserIdAdd
                }, transaction);
                model.Id = newId;

                // Called with the new id before PostPaymentAsync creates any overpayment credit or
                // credit usage for this payment.
                await CreditLeftoverGuard.ClearForNewCustomerDocumentAsync(cn, transaction, newId,
                    CreditSourceType.OverPayment, CustomerCreditUsageType.InvoiceAdjustment);

                // isEdit false makes the per-document log entries read PaymentReceived. The
                // journal is posted in this call as well.
                await PostPaymentAsync(cn, transaction, model, sources, baseCreditApplied, model.UserIdAdd, false);

                await ActivityLogHelper.LogAsync(cn, transaction, "CustomerPayment", newId, "Created",
                    $"Payment {model.FullVchNo} recorded for {model.AmountReceived:N2}.", model.UserIdAdd);

                transaction.Commit();
                // The id was assigned by the insert, so a positive value signals success.
                return newId > 0;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        ////// Update

        public async Task<bool> UpdateAsync(CustomerPaymentMaster model)
        {
            // The editor's id, or the creator's when no editor is carried.
            int userId = model.UserIdModify ?? model.UserIdAdd;
            // Checks the modify right of the resolved user on this stored record, before any
            // validation or locking.
            await EnsureModifyRightAsync(userId, AppActivity.InvoiceReceipt, "TblCustomerPaymentMaster",
                model.Id, "customer payment");

            await Validate(model);

            if (preference == null)
                throw new Exception("Failed to fetch preference");

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
                cn.Open();

            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // A draft that gets committed is logged as a creation, once the edit has succeeded.
                bool wasDraft = await ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblCustomerPaymentMaster", model.Id);

                // Locks the stored header for the rest of the transaction, so a concurrent edit or
                // cancel of the same payment has to wait. The row also supplies the values used by
                // the checks below and the fields carried over onto the model.
                SqlQuery = "SELECT * FROM `TblCustomerPaymentMaster` WHERE `Id` = @Id FOR UPDATE;";
                var existing = await cn.QuerySingleOrDefaultAsync<CustomerPaymentMaster>(SqlQuery, new { model.Id }, transaction);
                if (existing == null)
                    throw new InvalidOperationException("Payment not found.");

                if (existing.Status == CustomerPaymentStatus.Cancelled)
                    throw new InvalidOperationException("A cancelled payment cannot be modified.");

                // The customer stays fixed for the life of a payment; the credit and allocation
                // records undone below all belong to the stored customer.
                if (existing.CustomerId != model.CustomerId)
                    throw new InvalidOperationException("The customer of a payment cannot be changed. Cancel it and record a new payment.");

                // A payment created by a group receipt can be changed only through that group
                // receipt.
                if (existing.GroupReceiptId != null)
                    throw new InvalidOperationException("This payment is part of a group payment. Modify the group payment instead.");

                // Stops the edit if the payment is in a live bank deposit, in a completed
                // reconciliation or in a closed van day, or if its excess credit has been drawn
                // on. The check runs before anything is undone.
                await EnsureChangeAllowedAsync(cn, transaction, existing, "modified");

                // Journal lines mean the payment was posted with a ledger effect. The check then
                // rejects an edit that would leave no received amount and no write-off, which is a
                // credit-only payment. Summing write-off over all lines is enough, because
                // Validate already forces write-off to zero on lines with nothing paid.
                SqlQuery = "SELECT COUNT(*) FROM `TblJournalEntry` WHERE `RefType` = 'CustomerPayment' AND `RefTrId` = @Id;";
                int hasJournal = await cn.ExecuteScalarAsync<int>(SqlQuery, new { model.Id }, transaction);
                if (hasJournal > 0 && model.AmountReceived == 0m &&
                    model.Allocations.Sum(a => a.WriteOffAmount) == 0m)
                {
                    throw new InvalidOperationException(
                        "A payment with a received amount cannot be changed to credit-only. Cancel it and record a new one.");
                }

                // Undo the old effects, then re-post with the new figures.
                var oldAllocations = await UndoPaymentEffectsAsync(cn, transaction, existing.Id);

                // Identifying fields carried from the persisted record.
                model.VchTypeId = existing.VchTypeId;
                model.VchNo = existing.VchNo;
                model.FullVchNo = existing.FullVchNo;
                model.VanId = existing.VanId;
                model.VanDaySessionId = existing.VanDaySessionId;
                // UserIdAdd is restored from storage after the rights check, which used the
                // incoming value only as a fallback for the editor.
                model.UserIdAdd = existing.UserIdAdd;
                model.UserIdModify = userId;

                // Must follow UndoPaymentEffectsAsync. With the old detail rows deleted and the
                // used credit given back, due amounts and available credit are measured as if this
                // payment did not exist. Re-allocating the same figures therefore passes. Example:
                // an invoice of 1,000 with this payment's old 600 line removed shows 1,000 due,
                // not 400.
                var (sources, baseCreditApplied) = await PrepareAllocationsAsync(cn, transaction, model);

                // The voucher fields, customer, van links and UserIdAdd are not in the SET list,
                // so they keep their stored values.
                SqlQuery = @"
UPDATE `TblCustomerPaymentMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `PayModeId` = @PayModeId, `DepositAccId` = @DepositAccId,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate, `AmountReceived` = @AmountReceived,
    `CreditApplied` = @CreditApplied, `AmountAdjusted` = @AmountAdjusted, `ExcessAmount` = @ExcessAmount,
    `ExcessToIncome` = @ExcessToIncome, `Status` = @Status, `Note` = @Note,
    `RefNo` = @RefNo, `RefDate` = @RefDate, `DrawerBank` = @DrawerBank,
    `BankCharges` = @BankCharges, `BankChargesAccId` = @BankChargesAccId,
    `WriteOffAmount` = @WriteOffAmount, `WriteOffAccId` = @WriteOffAccId,
    `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new
                {
                    model.VchDateTime,
                    model.BranchId,
                    model.PayModeId,
                    model.DepositAccId,
                    model.CurrencyId,
                    model.ExchangeRate,
                    model.AmountReceived,
                    model.CreditApplied,
                    model.AmountAdjusted,
                    model.ExcessAmount,
                    model.ExcessToIncome,
                    Status = (int)model.Status,
                    model.Note,
                    model.RefNo,
                    model.RefDate,
                    model.DrawerBank,
                    model.BankCharges,
                    model.BankChargesAccId,
                    model.WriteOffAmount,
                    model.WriteOffAccId,
                    model.UserIdModify,
                    model.Id
                }, transaction);

                // isEdit true logs PaymentModified on each settled document. The new detail rows,
                // the credit records and the journal are written here.
                await PostPaymentAsync(cn, transaction, model, sources, baseCreditApplied, userId, true);

                // Invoices that were in the payment before but not now must have their status recalculated too.
                foreach (var old in oldAllocations.Where(o => !model.Allocations.Any(a =>
                             a.PayAmount > 0 && a.InvoiceId == o.InvoiceId && a.OpeningBalanceId == o.OpeningBalanceId)))
                {
                    // Documents still settled by a positive line were already refreshed in
                    // PostPaymentAsync, so only dropped ones reach this loop. Example: with old
                    // lines on invoices A and B and a new line only on A, B is recomputed here
                    // without this payment.
                    if (old.InvoiceId != null)
                        await RecalculatePaymentStatusAsync(cn, transaction, old.InvoiceId.Value, true);
                    else if (old.OpeningBalanceId != null)
                        await RecalculatePaymentStatusAsync(cn, transaction, old.OpeningBalanceId.Value, false);
                }

                // Validate always sets Posted, so this branch runs whenever the stored row was a
                // draft. Otherwise a modification entry records the new received and applied
                // totals.
                if (wasDraft && model.Status != CustomerPaymentStatus.Draft)
                    await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "CustomerPayment", model.Id,
                        "Payment " + model.FullVchNo, userId);
                else
                    await ActivityLogHelper.LogAsync(cn, transaction, "CustomerPayment", model.Id, "Modified",
                        $"Payment {model.FullVchNo} modified: received {model.AmountReceived:N2}, applied {model.AmountAdjusted:N2}.", userId);

                transaction.Commit();
                return true;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        ////// Cancel

        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            // Checks the cancel right before the reason is examined or any row is locked.
            await EnsureCancelRightAsync(userId, AppActivity.InvoiceReceipt, "customer payments");

            if (string.IsNullOrWhiteSpace(reason))
                throw new InvalidOperationException("A cancellation reason is required.");
            // The reason is trimmed and then cut to 500 characters, so a 520-character reason is
            // stored as its first 500.
            reason = reason.Trim();
            if (reason.Length > 500) reason = reason.Substring(0, 500);

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
                cn.Open();

            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT * FROM `TblCustomerPaymentMaster` WHERE `Id` = @Id FOR UPDATE;";
                // Locks the header so a concurrent edit or cancel of the same payment waits for
                // this transaction.
                var existing = await cn.QuerySingleOrDefaultAsync<CustomerPaymentMaster>(SqlQuery, new { Id = id }, transaction);
                if (existing == null)
                    throw new InvalidOperationException("Payment not found.");

                if (existing.Status == CustomerPaymentStatus.Cancelled)
                    throw new InvalidOperationException("Payment is already cancelled.");

                if (existing.GroupReceiptId != null)
                    throw new InvalidOperationException("This payment is part of a group payment. Cancel the group payment instead.");

                // Runs the same guards as an edit, with "cancelled" in the messages.
                await EnsureChangeAllowedAsync(cn, transaction, existing, "cancelled");

                // Reversing journal.
                await CancelJournalAsync(cn, transaction, "CustomerPayment", id, DateTime.Today,
                    "Reversal of " + existing.FullVchNo + " - Cancelled");

                // Give back any customer credit this payment used, and drop the credit it generated.
                await RestoreCreditEffectsAsync(cn, transaction, id);

                // Mark the payment cancelled (its rows are kept for the audit trail).
                SqlQuery = "UPDATE `TblCustomerPaymentMaster` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                // Detail rows stay in place, and the next query relies on them to find the
                // documents this payment touched.
                int rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)CustomerPaymentStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                // Recompute the status of every invoice that was affected.
                SqlQuery = "SELECT `InvoiceId`, `OpeningBalanceId` FROM `TblCustomerPaymentDetail` WHERE `PaymentId` = @Id;";
                var allocations = (await cn.QueryAsync<(int? InvoiceId, int? OpeningBalanceId)>(SqlQuery, new { Id = id }, transaction)).ToList();
                // Validate ensures each stored line points at exactly one document, so exactly one
                // branch runs per line. Each refresh happens after the payment has been marked
                // cancelled in the same transaction.
                foreach (var alloc in allocations)
                {
                    if (alloc.InvoiceId != null)
                    {
                        await RecalculatePaymentStatusAsync(cn, transaction, alloc.InvoiceId.Value, true);
                        await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", alloc.InvoiceId.Value,
                            "PaymentCancelled", $"Payment {existing.FullVchNo} cancelled.", userId);
                    }
                    else if (alloc.OpeningBalanceId != null)
                    {
                        await RecalculatePaymentStatusAsync(cn, transaction, alloc.OpeningBalanceId.Value, false);
                        await ActivityLogHelper.LogAsync(cn, transaction, "CustomerOpeningBalance", alloc.OpeningBalanceId.Value,
                            "PaymentCancelled", $"Payment {existing.FullVchNo} cancelled.", userId);
                    }
                }

                await ActivityLogHelper.LogAsync(cn, transaction, "CustomerPayment", id, "Cancelled",
                    $"Cancelled. Reason: {reason}", userId);

                transaction.Commit();

                // Reports whether the status update affected the locked row.
                return rows > 0;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        ////// Internals

        /// <summary>Everything a payment needs from each settled invoice, locked for the running transaction.</summary>
        protected class AllocationSource
        {
            public int CustomerId { get; set; }
            public string FullVchNo { get; set; } = "";
            /// <summary>
            /// The raw status of the invoice or opening balance. LoadAllocationSourceAsync derives
            /// IsOpen from it for each document kind.
            /// </summary>
            public int Status { get; set; }
            public bool IsOpen { get; set; }
            public int CurrencyId { get; set; }
            /// <summary>
            /// The rate recorded on the document. PostPaymentAsync compares it with the payment's
            /// rate to work out the realized gain or loss. It stays 1 unless the query fills it.
            /// </summary>
            public decimal ExchangeRate { get; set; } = 1;
            /// <summary>
            /// The invoice total with tax, or the opening balance amount.
            /// </summary>
            public decimal Total { get; set; }
            /// <summary>Already settled, by non-cancelled customer payments.</summary>
            public decimal PaidAmount { get; set; }
            /// <summary>Still due once payment lines and PDC receipts are taken into account.</summary>
            public decimal DueAmount { get; set; }
        }

        /// <summary>
        /// Validates every detail line against its locked source transaction and works out how much
        /// customer credit the payment draws on (in base currency). Returns the locked source for each
        /// settled transaction together with the base-currency credit the payment consumes.
        /// </summary>
        protected async Task<(Dictionary<CustomerPaymentDetail, AllocationSource> Sources, decimal BaseCreditApplied)> PrepareAllocationsAsync(
            IDbConnection cn, IDbTransaction transaction, CustomerPaymentMaster model)
        {
            // Lines with nothing paid are ignored here and never stored. The two totals are
            // written back to the model and later saved on the master.
            var allocations = model.Allocations.Where(a => a.PayAmount > 0).ToList();
            model.AmountAdjusted = allocations.Sum(a => a.PayAmount);
            model.WriteOffAmount = allocations.Sum(a => a.WriteOffAmount);

            var sources = new Dictionary<CustomerPaymentDetail, AllocationSource>();
            foreach (var alloc in allocations)
            {
                // Each call locks its source row, so two payments settling the same invoice cannot
                // both read the old due amount.
                var source = await LoadAllocationSourceAsync(cn, transaction, alloc);
                if (source == null)
                    throw new InvalidOperationException("One of the selected invoices no longer exists.");
                if (source.CustomerId != model.CustomerId)
                    throw new InvalidOperationException(source.FullVchNo + " does not belong to the selected customer.");
                if (!source.IsOpen)
                    throw new InvalidOperationException(source.FullVchNo + " is not open for payment.");
                if (source.CurrencyId != model.CurrencyId)
                    throw new InvalidOperationException(source.FullVchNo + " is in a different currency from this payment.");
                // A tolerance of 0.005 absorbs rounding. With 250.0000 due, 250.004 passes and
                // 250.006 fails.
                if (alloc.PayAmount > source.DueAmount + 0.005m)
                    throw new InvalidOperationException($"Amount {alloc.PayAmount:N2} for {source.FullVchNo} exceeds its due amount {source.DueAmount:N2}.");

                sources[alloc] = source;
            }

            // Credit is applied against what the allocations settle beyond the write-off.
            decimal covered = model.AmountAdjusted - model.WriteOffAmount;
            // Credit is entered in the payment's currency. Converting it puts it in the same units
            // as the available credit and as the credit rows PostPaymentAsync writes. Example: 200
            // at rate 3.65 becomes 730.0000.
            decimal baseCreditApplied = Math.Round(model.CreditApplied * model.ExchangeRate, 4);
            if (model.CreditApplied > 0)
            {
                // These checks run only when credit is applied. The first compares the converted
                // amount with the available credit. The second compares the entered amount with
                // what the lines settle, net of write-off.
                decimal available = await GetAvailableCustomerCreditAsync(cn, transaction, model.CustomerId);
                if (baseCreditApplied > available)
                    throw new InvalidOperationException($"Cannot apply {model.CreditApplied:N2} credit — only {available:N2} is available for this customer.");
                if (model.CreditApplied > covered)
                    throw new InvalidOperationException("Credit applied cannot exceed the amount being paid across the selected invoices.");
            }

            // The excess is whatever received cash and credit exceed the net settled amount.
            // Example: received 900 and credit 200, against lines of 600 and 450 with 50 written
            // off, give covered 1,000 and an excess of 100. Received 700 would give -100 and fail.
            model.ExcessAmount = model.AmountReceived + model.CreditApplied - covered;
            if (model.ExcessAmount < 0)
                throw new InvalidOperationException("Allocated amount cannot exceed the amount received plus credit applied plus write-off.");
            // With no excess the income flag is cleared, so nothing downstream books income.
            // Taking excess as income needs the preference account. An excess not taken as income
            // becomes customer credit in PostPaymentAsync.
            if (model.ExcessAmount <= 0)
                model.ExcessToIncome = false;
            else if (model.ExcessToIncome && (preference == null || preference.AccIdExcessPaymentIncome == null))
                throw new InvalidOperationException("Set the Excess Payment Income account in Preferences to record the excess as income.");

            return (sources, baseCreditApplied);
        }

        /// <summary>
        /// Inserts the allocation rows, refreshes each settled invoice's status, keeps the customer credit
        /// in step with how much of it was used or generated, and posts the ledger journal.
        /// Returns the realized exchange amount so a caller can adjust its own journal.
        /// </summary>
        protected async Task<decimal> PostPaymentAsync(IDbConnection cn, IDbTransaction transaction, CustomerPaymentMaster model,
            Dictionary<CustomerPaymentDetail, AllocationSource> sources, decimal baseCreditApplied, int userId, bool isEdit,
            bool postJournal = true)
        {
            // Sum over all lines of the value at the payment's rate minus the value at the
            // document's rate. A positive total is a gain.
            decimal totalGainLoss = 0m;
            string action = isEdit ? "PaymentModified" : "PaymentReceived";

            foreach (var (alloc, source) in sources)
            {
                // Sets the new master id on the line object, so both the insert and any later
                // reader of the model see it.
                alloc.PaymentId = model.Id;
                SqlQuery = @"
INSERT INTO `TblCustomerPaymentDetail` (`PaymentId`, `InvoiceId`, `OpeningBalanceId`, `PayAmount`, `WriteOffAmount`)
VALUES (@PaymentId, @InvoiceId, @OpeningBalanceId, @PayAmount, @WriteOffAmount);";
                await cn.ExecuteAsync(SqlQuery, new { alloc.PaymentId, alloc.InvoiceId, alloc.OpeningBalanceId, alloc.PayAmount, alloc.WriteOffAmount }, transaction);

                // What this allocation was worth to the customer when the invoice was raised, and what it
                // is worth now. The difference is the realized exchange gain/loss.
                decimal invoiceValue = Math.Round(alloc.PayAmount * source.ExchangeRate, 4);
                // Example: 100 paid on an invoice raised at 3.60, with the payment at 3.65, gives
                // 360.0000 and 365.0000 and adds a gain of 5.0000. The reverse rates would add a
                // loss of 5.
                decimal paymentValue = Math.Round(alloc.PayAmount * model.ExchangeRate, 4);
                totalGainLoss += paymentValue - invoiceValue;

                string writeOffText = alloc.WriteOffAmount > 0m ? $" (incl. {alloc.WriteOffAmount:N2} written off)" : "";
                if (alloc.InvoiceId != null)
                {
                    // The refresh comes after the detail row is inserted, so the new line counts
                    // towards the document's settled amount.
                    await RecalculatePaymentStatusAsync(cn, transaction, alloc.InvoiceId.Value, true);
                    await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", alloc.InvoiceId.Value, action,
                        $"{alloc.PayAmount:N2} settled via {model.FullVchNo}{writeOffText}.", userId);
                }
                else if (alloc.OpeningBalanceId != null)
                {
                    await RecalculatePaymentStatusAsync(cn, transaction, alloc.OpeningBalanceId.Value, false);
                    await ActivityLogHelper.LogAsync(cn, transaction, "CustomerOpeningBalance", alloc.OpeningBalanceId.Value, action,
                        $"{alloc.PayAmount:N2} settled via {model.FullVchNo}{writeOffText}.", userId);
                }
            }

            // ———————————— Customer credit ————————————

            // Credit the customer already had absorbs whatever the payment left uncovered first.
            if (model.CreditApplied > 0)
                await ConsumeCustomerCreditAsync(cn, transaction, model.CustomerId, baseCreditApplied,
                    CustomerCreditUsageType.InvoiceAdjustment, model.Id, userId);

            // What is neither applied to invoices nor taken as income is held as credit for the
            // customer's future invoices.
            if (model.ExcessAmount > 0 && !model.ExcessToIncome)
            {
                // The amount is stored already multiplied by the exchange rate, in the units of
                // baseCreditApplied, and Amount and RemainingAmount start equal. Example: an
                // excess of 100 at 3.65 stores 365.0000.
                decimal excessForeign = Math.Round(model.ExcessAmount * model.ExchangeRate, 4);
                SqlQuery = @"
INSERT INTO `TblCustomerCredit` (`CustomerId`, `SourceType`, `SourceTrId`, `Amount`, `RemainingAmount`)
VALUES (@CustomerId, @SourceType, @SourceTrId, @Amount, @Amount);";
                await cn.ExecuteAsync(SqlQuery, new
                {
                    CustomerId = model.CustomerId,
                    SourceType = (int)CreditSourceType.OverPayment,
                    SourceTrId = model.Id,
                    Amount = excessForeign
                }, transaction);
            }

            // Ledger: debit deposit account with what landed, credit receivable with the amount received
            // and the write-off.
            if (postJournal)
                await PostJournalAsync(cn, transaction, model, totalGainLoss);

            // The total is returned whether or not the journal was posted. A caller passing
            // postJournal false can then carry the gain or loss into its own entries.
            return totalGainLoss;
        }

        /// <summary>
        /// Builds a balanced set of base-currency lines for the payment and posts them in one call.
        /// Example: received 1,000 at rate 1 with 10 bank charges, 50 write-off and no income
        /// excess gives Dr deposit 990, Dr bank charges 10, Dr write-off 50 and Cr receivable
        /// 1,050. With 20 of excess taken as income, the receivable credit falls to 1,030 and the
        /// income account gets Cr 20.
        /// </summary>
        private async Task PostJournalAsync(IDbConnection cn, IDbTransaction transaction, CustomerPaymentMaster model, decimal totalGainLoss)
        {
            // Uses the preference field loaded by Validate earlier in the same add or update. The
            // null-forgiving operator relies on that earlier call.
            if (preference!.AccIdReceivable == null)
                throw new InvalidOperationException("Default Accounts Receivable account is not configured in Preferences.");
            int receivableAcc = preference.AccIdReceivable.Value;

            decimal amountBase = Math.Round(model.AmountReceived * model.ExchangeRate, 4);
            decimal bankChargesBase = Math.Round(model.BankCharges * model.ExchangeRate, 4);
            decimal writeOffBase = Math.Round(model.WriteOffAmount * model.ExchangeRate, 4);
            // Zero unless the excess is being taken as income.
            decimal excessBase = ExcessIncomeBase(model);

            var entries = new List<JournalEntry>
            {
                // Debit what actually landed in the deposit account (net of any bank charges).
                Journal(model.DepositAccId, amountBase - bankChargesBase, 0, "Payment received " + model.FullVchNo, model),
                // Credit customer receivable with the amount received plus the write-off, less any excess
                // taken as income.
                Journal(receivableAcc, 0, amountBase + writeOffBase - excessBase, "Payment received " + model.FullVchNo + " - AR", model)
            };

            // PrepareAllocationsAsync throws if the income account is missing while excess goes to
            // income, so this Value access runs only when the account is set.
            if (excessBase > 0)
                entries.Add(Journal(preference.AccIdExcessPaymentIncome!.Value, 0, excessBase, "Excess payment taken as income - " + model.FullVchNo, model));

            // Validate requires a bank charges account whenever charges are above zero.
            if (bankChargesBase > 0)
                entries.Add(Journal(model.BankChargesAccId!.Value, bankChargesBase, 0, "Bank charges - " + model.FullVchNo, model));

            // When there is a write-off and no account was chosen, Validate fills the account from
            // Discount Allowed or throws.
            if (writeOffBase > 0)
                entries.Add(Journal(model.WriteOffAccId!.Value, writeOffBase, 0, "Write-off / settlement discount - " + model.FullVchNo, model));

            // Differences within 0.001 in either direction produce no lines.
            if (Math.Abs(totalGainLoss) > 0.001m)
            {
                if (preference.AccIdRealizedExchangeGainLoss == null)
                    throw new InvalidOperationException("A currency rate difference was detected but the Realized Exchange Gain/Loss account is not configured in Preferences.");
                int fxAcc = preference.AccIdRealizedExchangeGainLoss.Value;

                // A gain debits receivable and credits the exchange account. A loss debits the
                // exchange account and credits receivable. Both use the absolute amount, so the
                // two sides stay equal.
                if (totalGainLoss > 0)
                {
                    entries.Add(Journal(receivableAcc, totalGainLoss, 0, "Realized exchange gain - " + model.FullVchNo, model));
                    entries.Add(Journal(fxAcc, 0, totalGainLoss, "Realized exchange gain - " + model.FullVchNo, model));
                }
                else
                {
                    decimal loss = Math.Abs(totalGainLoss);
                    entries.Add(Journal(fxAcc, loss, 0, "Realized exchange loss - " + model.FullVchNo, model));
                    entries.Add(Journal(receivableAcc, 0, loss, "Realized exchange loss - " + model.FullVchNo, model));
                }
            }

            await PostJournalEntriesAsync1(cn, transaction, entries, false);
        }

        /// <summary>Home-currency value of the excess that is recognised as income (0 when it is held as credit instead).</summary>
        protected static decimal ExcessIncomeBase(CustomerPaymentMaster payment)
        {
            // Example: an excess of 100 at rate 3.65 taken as income returns 365.0000. An excess
            // held as credit, or no excess at all, returns 0.
            if (!payment.ExcessToIncome || payment.ExcessAmount <= 0) return 0m;
            return Math.Round(payment.ExcessAmount * payment.ExchangeRate, 4);
        }

        /// <summary>
        /// A payment that is in a bank deposit, in a completed reconciliation, in a closed van day, or whose
        /// excess credit has already been used can no longer be edited or cancelled. The caller must cancel
        /// downstream documents first.
        /// </summary>
        private async Task EnsureChangeAllowedAsync(IDbConnection cn, IDbTransaction transaction, CustomerPaymentMaster existing, string verb)
        {
            // A payment taken into a bank deposit waits for the deposit to be cancelled.
            SqlQuery = @"
SELECT bd.`FullVchNo` FROM `TblBankDepositDetail` bdd
INNER JOIN `TblBankDeposit` bd ON bdd.`DepositId` = bd.`Id`
WHERE bdd.`CustomerPaymentId` = @Id AND bd.`Status` <> @DepositCancelled
LIMIT 1;";
            // Any deposit that is not cancelled blocks the change. LIMIT 1 gives one voucher
            // number for the message, and when no row is found depositNo stays null.
            var depositNo = await cn.ExecuteScalarAsync<string>(SqlQuery,
                new { Id = existing.Id, DepositCancelled = (int)BankDepositStatus.Cancelled }, transaction);
            if (depositNo != null)
                throw new InvalidOperationException(
                    $"This payment is included in bank deposit {depositNo} and cannot be {verb}. Cancel the deposit first.");

            // A completed reconciliation has matched this payment's cash against the statement; rewriting it
            // would silently break a locked, applied reconciliation.
            SqlQuery = @"
SELECT COUNT(*) FROM `TblJournalEntry`
WHERE `RefType` = 'CustomerPayment' AND `RefTrId` = @Id AND `ReconciliationId` IS NOT NULL;";
            // A journal line of this payment that carries a reconciliation id counts as
            // reconciled.
            int reconciled = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = existing.Id }, transaction);
            if (reconciled > 0)
                throw new InvalidOperationException("This payment is part of a completed bank reconciliation and cannot be " + verb + ".");

            // A van receipt can only be changed while its van day is still open.
            if (existing.VanDaySessionId != null)
            {
                // Returns 1 when the van day has a ClosedAt value and 0 while it is still open.
                SqlQuery = "SELECT `ClosedAt` IS NOT NULL FROM `TblVanDaySession` WHERE `Id` = @Id;";
                int closed = await cn.ExecuteScalarAsync<int>(SqlQuery,
                    new { Id = existing.VanDaySessionId }, transaction);
                if (closed == 1)
                    throw new InvalidOperationException("This van receipt belongs to a closed van day and cannot be " + verb + ".");
            }

            // Amount minus RemainingAmount, summed over this payment's overpayment credits, is how
            // much has been drawn. FOR UPDATE locks those credit rows while the edit or cancel
            // deletes them. Example: 365 created with 65 left means 300 used.
            SqlQuery = @"
SELECT COALESCE(SUM(`Amount` - `RemainingAmount`), 0) FROM `TblCustomerCredit`
WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id FOR UPDATE;";
            decimal usedExcess = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { SourceType = (int)CreditSourceType.OverPayment, Id = existing.Id }, transaction);
            if (usedExcess > 0)
            {
                // Lists the documents that drew on the credit, one row per usage type and target.
                // Each LEFT JOIN matches only its own usage type, so the voucher number comes from
                // a receipt for invoice adjustments or from a refund for refunds.
                SqlQuery = @"
SELECT COALESCE(cp.`FullVchNo`, rf.`FullVchNo`) AS FullVchNo, SUM(u.`Amount`) AS Amount
FROM `TblCustomerCreditUsage` u
INNER JOIN `TblCustomerCredit` cr ON cr.`Id` = u.`CreditId`
LEFT JOIN `TblCustomerPaymentMaster` cp ON u.`UsageType` = @InvoiceAdjustment AND cp.`Id` = u.`TargetTrId`
LEFT JOIN `TblCustomerCreditRefund` rf ON u.`UsageType` = @Refund AND rf.`Id` = u.`TargetTrId`
WHERE cr.`SourceType` = @SourceType AND cr.`SourceTrId` = @Id
GROUP BY u.`UsageType`, u.`TargetTrId`, cp.`FullVchNo`, rf.`FullVchNo`;";
                var usage = (await cn.QueryAsync<(string? FullVchNo, decimal Amount)>(SqlQuery, new
                {
                    InvoiceAdjustment = (int)CustomerCreditUsageType.InvoiceAdjustment,
                    Refund = (int)CustomerCreditUsageType.Refund,
                    SourceType = (int)CreditSourceType.OverPayment,
                    Id = existing.Id
                }, transaction)).ToList();
                // When usage rows exist, the message names each document and amount. When none
                // exist although credit was drawn, it says the balance and the usage records
                // disagree.
                string howUsed = usage.Count > 0
                    ? " Used by: " + string.Join(", ", usage.Select(u => $"{u.FullVchNo ?? "(unknown document)"} ({u.Amount:N2})")) + "."
                    : $" No document is recorded as using {usedExcess:N2} of it, so the credit balance is out of step with its usage records.";
                throw new InvalidOperationException(
                    $"The excess credit from this payment has already been used, so it cannot be {verb}.{howUsed} Cancel the documents that used it first.");
            }
        }

        /// <summary>
        /// Gives back the customer credit a payment used (as an invoice adjustment), deletes those usage
        /// rows and removes the credit the payment's excess created.
        /// </summary>
        protected async Task RestoreCreditEffectsAsync(IDbConnection cn, IDbTransaction transaction, int paymentId)
        {
            // The usage rows are read first because the amounts to give back exist only in them,
            // and they are deleted next.
            SqlQuery = "SELECT `CreditId`, `Amount` FROM `TblCustomerCreditUsage` WHERE `UsageType` = @UsageType AND `TargetTrId` = @Id;";
            var usage = (await cn.QueryAsync<(int CreditId, decimal Amount)>(SqlQuery,
                new { UsageType = (int)CustomerCreditUsageType.InvoiceAdjustment, Id = paymentId }, transaction)).ToList();
            foreach (var u in usage)
            {
                // Adds each used amount back onto the credit it came from. A credit this payment
                // used through several usage rows is restored once per row.
                SqlQuery = "UPDATE `TblCustomerCredit` SET `RemainingAmount` = `RemainingAmount` + @Amount WHERE `Id` = @CreditId;";
                await cn.ExecuteAsync(SqlQuery, new { Amount = u.Amount, CreditId = u.CreditId }, transaction);
            }

            SqlQuery = "DELETE FROM `TblCustomerCreditUsage` WHERE `UsageType` = @UsageType AND `TargetTrId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { UsageType = (int)CustomerCreditUsageType.InvoiceAdjustment, Id = paymentId }, transaction);

            // Removes the credit that this payment's own excess created. In UpdateAsync and
            // CancelAsync, EnsureChangeAllowedAsync runs first and refuses the change if any of
            // that credit was drawn on.
            SqlQuery = "DELETE FROM `TblCustomerCredit` WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { SourceType = (int)CreditSourceType.OverPayment, Id = paymentId }, transaction);
        }

        /// <summary>
        /// Gives back the customer credit a payment used (as an invoice adjustment), deletes its allocation
        /// rows and the credit record it generated. Returns the old allocations so a caller can recompute
        /// the status of the invoices that were affected.
        /// </summary>
        protected async Task<List<CustomerPaymentDetail>> UndoPaymentEffectsAsync(IDbConnection cn, IDbTransaction transaction, int paymentId)
        {
            // Credit goes back first, so PrepareAllocationsAsync later sees it as available again.
            await RestoreCreditEffectsAsync(cn, transaction, paymentId);

            // The old lines are read before deletion, so the caller can still refresh documents
            // that the new version no longer settles.
            SqlQuery = "SELECT * FROM `TblCustomerPaymentDetail` WHERE `PaymentId` = @Id;";
            var oldAllocations = (await cn.QueryAsync<CustomerPaymentDetail>(SqlQuery, new { Id = paymentId }, transaction)).ToList();
            SqlQuery = "DELETE FROM `TblCustomerPaymentDetail` WHERE `PaymentId` = @Id;";
            // Once these rows are gone, due amounts read afterwards no longer count this payment.
            await cn.ExecuteAsync(SqlQuery, new { Id = paymentId }, transaction);
            return oldAllocations;
        }

        /// <summary>Recomputes the payment status of an invoice or opening balance from its live amounts.</summary>
        protected Task RecalculatePaymentStatusAsync(IDbConnection cn, IDbTransaction transaction, int id, bool isInvoice)
            => PaymentStatusHelper.RefreshCustomerDocumentAsync(cn, transaction, id, isInvoice);

        /// <summary>Locks the settled transaction and reports what it asks for and what has already been settled against it.</summary>
        private async Task<AllocationSource?> LoadAllocationSourceAsync(IDbConnection cn, IDbTransaction transaction, CustomerPaymentDetail alloc)
        {
            // One parameter object serves every query: Id is whichever document the line points
            // at, and Cancelled filters out cancelled payments.
            var param = new { Id = alloc.InvoiceId ?? alloc.OpeningBalanceId, Cancelled = (int)CustomerPaymentStatus.Cancelled };

            AllocationSource? source;
            if (alloc.InvoiceId != null)
            {
                SqlQuery = @"
SELECT i.`CustomerId`, i.`FullVchNo`, i.`Status`, i.`CurrencyId`, i.`ExchangeRate`,
       i.`TotalAmountWithTax` AS Total
FROM `TblInvoiceMaster` i WHERE i.`Id` = @Id FOR UPDATE;";
                // FOR UPDATE holds the invoice row until commit, so concurrent payments on the
                // same invoice run one after the other.
                source = await cn.QuerySingleOrDefaultAsync<AllocationSource>(SqlQuery, param, transaction);
                // A missing row returns null, which PrepareAllocationsAsync reports as an invoice
                // that no longer exists.
                if (source == null) return null;

                source.IsOpen = source.Status == (int)SalesInvoiceStatus.Open;
                SqlQuery = @"
SELECT COALESCE(SUM(d.`PayAmount`), 0)
FROM `TblCustomerPaymentDetail` d
INNER JOIN `TblCustomerPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
WHERE d.`InvoiceId` = @Id;";
                // Counts the lines of every non-cancelled payment. That includes this payment's
                // own lines unless they were deleted first, as UpdateAsync does.
                source.PaidAmount = await cn.ExecuteScalarAsync<decimal>(SqlQuery, param, transaction);
                SqlQuery = @"
SELECT COALESCE(SUM(pd.`PayAmount`), 0) FROM `TblPDCReceiptDetail` pd
INNER JOIN `TblPDCReceipt` p ON pd.`PDCReceiptId` = p.`Id`
WHERE pd.`InvoiceId` = @Id AND p.`Status` IN (1,2);";
                decimal pdcApplied = await cn.ExecuteScalarAsync<decimal>(SqlQuery, param, transaction);
                // Example: a total of 1,000, paid 400 and PDC 100 leaves 500 due. This is the same
                // formula as in GetDueItemsAsync, without its 0.005 floor.
                source.DueAmount = source.Total - source.PaidAmount - pdcApplied;
            }
            else
            {
                SqlQuery = @"
SELECT ob.`CustomerId`, ob.`FullVchNo`, ob.`Status`, ob.`CurrencyId`, ob.`ExchangeRate`,
       ob.`Amount` AS Total
FROM `TblCustomerOpeningBalance` ob WHERE ob.`Id` = @Id FOR UPDATE;";
                // Same steps as for invoices, run against the opening balance table and its Amount
                // column.
                source = await cn.QuerySingleOrDefaultAsync<AllocationSource>(SqlQuery, param, transaction);
                if (source == null) return null;

                source.IsOpen = source.Status == 1; // only Open
                SqlQuery = @"
SELECT COALESCE(SUM(d.`PayAmount`), 0)
FROM `TblCustomerPaymentDetail` d
INNER JOIN `TblCustomerPaymentMaster` pm ON d.`PaymentId` = pm.`Id` AND pm.`Status` <> @Cancelled
WHERE d.`OpeningBalanceId` = @Id;";
                source.PaidAmount = await cn.ExecuteScalarAsync<decimal>(SqlQuery, param, transaction);
                SqlQuery = @"
SELECT COALESCE(SUM(pd.`PayAmount`), 0) FROM `TblPDCReceiptDetail` pd
INNER JOIN `TblPDCReceipt` p ON pd.`PDCReceiptId` = p.`Id`
WHERE pd.`OpeningBalanceId` = @Id AND p.`Status` IN (1,2);";
                decimal pdcApplied = await cn.ExecuteScalarAsync<decimal>(SqlQuery, param, transaction);
                source.DueAmount = source.Total - source.PaidAmount - pdcApplied;
            }

            return source;
        }

        /// <summary>
        /// Header checks — preference load, remark lengths, customer link, exchange rate, non-negative
        /// amounts, allocation coherence and bank charges / write-off prerequisites. A payment that passes
        /// is saved as posted.
        /// </summary>
        private async Task Validate(CustomerPaymentMaster model)
        {
            // Preferences are reloaded on every call and kept in the field for the later steps.
            preference = await GetPreferencesAsync();
            if (preference == null) throw new Exception("Failed to fetch preference");

            // Blank or whitespace values become null, and other values are trimmed before the
            // length limits are checked.
            model.RefNo = string.IsNullOrWhiteSpace(model.RefNo) ? null : model.RefNo.Trim();
            model.DrawerBank = string.IsNullOrWhiteSpace(model.DrawerBank) ? null : model.DrawerBank.Trim();
            if (model.RefNo?.Length > 100)
                throw new InvalidOperationException("Reference No. cannot be longer than 100 characters.");
            if (model.DrawerBank?.Length > 150)
                throw new InvalidOperationException("Drawer bank cannot be longer than 150 characters.");

            if (model.CustomerId <= 0) throw new InvalidOperationException("Customer is required.");
            if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
            if (model.CurrencyId <= 0) throw new InvalidOperationException("Currency is required.");
            if (model.ExchangeRate <= 0) throw new InvalidOperationException("Exchange rate must be greater than zero.");
            if (model.AmountReceived < 0) throw new InvalidOperationException("Amount received cannot be negative.");
            if (model.CreditApplied < 0) throw new InvalidOperationException("Credit applied cannot be negative.");

            // Only lines with a positive amount are checked for targets and duplicates. The
            // negative-amount and write-off checks run over all lines.
            var allocations = model.Allocations.Where(a => a.PayAmount > 0).ToList();
            if (model.Allocations.Any(a => a.PayAmount < 0 || a.WriteOffAmount < 0))
                throw new InvalidOperationException("Amounts cannot be negative.");
            // Because negatives are rejected first, this also forces write-off to zero on any line
            // with nothing paid.
            if (model.Allocations.Any(a => a.WriteOffAmount > a.PayAmount))
                throw new InvalidOperationException("Write-off on an invoice cannot exceed the amount settled on it.");
            // The condition is true when both ids are null or both are set, since exactly one must
            // be present.
            if (allocations.Any(a => (a.InvoiceId == null) == (a.OpeningBalanceId == null)))
                throw new InvalidOperationException("Each allocation must point to exactly one invoice or opening balance.");

            // The same source transaction may not appear twice.
            if (allocations.GroupBy(a => (a.InvoiceId, a.OpeningBalanceId)).Any(g => g.Count() > 1))
                throw new InvalidOperationException("The same invoice is allocated more than once.");

            decimal totalWriteOff = allocations.Sum(a => a.WriteOffAmount);
            // Credit or write-off alone can make up a payment. Received 0 with credit 200 passes;
            // all three at zero fails.
            if (model.AmountReceived + model.CreditApplied + totalWriteOff <= 0)
                throw new InvalidOperationException("Amount received must be greater than zero.");
            if (!allocations.Any())
                throw new InvalidOperationException("Allocate the payment to at least one invoice.");

            // Bank charges need a chargeable amount and an account to post them to.
            if (model.BankCharges < 0) throw new InvalidOperationException("Bank charges cannot be negative.");
            // Bank charges come out of the cash received, so they cannot be larger than it.
            if (model.BankCharges > model.AmountReceived) throw new InvalidOperationException("Bank charges cannot exceed the amount received.");
            if (model.BankCharges > 0 && (model.BankChargesAccId ?? 0) <= 0)
                throw new InvalidOperationException("Select the bank charges account.");
            // Clearing the account when there are no charges stops a leftover selection from being
            // stored.
            if (model.BankCharges == 0)
                model.BankChargesAccId = null;

            // A discount/settlement against an invoice needs a write-off account.
            if (totalWriteOff > 0 && (model.WriteOffAccId ?? 0) <= 0)
                model.WriteOffAccId = preference.AccIdDiscountAllowed
                    ?? throw new InvalidOperationException("Select the write-off account (no Discount Allowed account is configured in Preferences).");
            // Likewise, the write-off account is dropped when nothing is written off.
            if (totalWriteOff == 0)
                model.WriteOffAccId = null;

            // A credit-only payment has no cash to deposit, so it falls back to the receivable account and
            // the first payment mode.
            if (model.AmountReceived == 0)
            {
                // Without cash, the deposit side falls back to the receivable account and the
                // payment mode to the lowest payment mode id. An empty mode table yields 0, which
                // fails the check below.
                if (model.DepositAccId <= 0)
                    model.DepositAccId = preference.AccIdReceivable
                        ?? throw new InvalidOperationException("Default Accounts Receivable account is not configured in Preferences.");
                if (model.PayModeId <= 0)
                    model.PayModeId = await GetDataSingleAsync<int>(
                        "SELECT COALESCE(MIN(`Id`), 0) FROM `TblPaymentMode`;");
            }

            if (model.DepositAccId <= 0) throw new InvalidOperationException("Deposit account is required.");
            if (model.PayModeId <= 0) throw new InvalidOperationException("Payment mode is required.");

            // Whatever status came in, a payment that passes validation is saved as Posted.
            model.Status = CustomerPaymentStatus.Posted;
        }

        public async Task<IEnumerable<CustomerPaymentMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // Requested branches are narrowed to those the caller may access; with none requested,
            // all accessible branches are used. Example: a request for {1, 5} with access to {1,
            // 2} searches branch 1 only, and a request for {5} alone returns nothing.
            var branchIds = filter.BranchIds != null && filter.BranchIds.Any()
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;
            if (!branchIds.Any())
                return Enumerable.Empty<CustomerPaymentMaster>();

            // Passing null switches off each optional filter. The search text matches anywhere in
            // the voucher number, client name or reference. The highest voucher number comes
            // first.
            SqlQuery = MasterSelect + @"
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@ClientId IS NULL OR m.`CustomerId` = @ClientId)
  AND (@PayModeId IS NULL OR m.`PayModeId` = @PayModeId)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR c.`ClientName` LIKE CONCAT('%', @SearchText, '%')
       OR m.`RefNo` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";
            // LIMIT is appended only when a limit is given, so the unlimited query has no @Limit
            // placeholder.
            if (filter.Limit.HasValue)
                SqlQuery += " LIMIT @Limit;";
            else
                SqlQuery += ";";

            var listFilter = new { BranchIds = branchIds, filter.FromDate, filter.ToDate, filter.Status, filter.ClientId, filter.PayModeId, filter.SearchText, filter.Limit };

            return await GetDataListAsync<CustomerPaymentMaster>(SqlQuery, listFilter);
        }

        /// <summary>
        /// Builds one journal line dated on the voucher date and tagged with the payment id, branch
        /// and customer. The callers above pass the amount on one side and 0 on the other.
        /// </summary>
        private static JournalEntry Journal(int accId, decimal dr, decimal cr, string narration, CustomerPaymentMaster model) => new()
        {
            TranDate = model.VchDateTime,
            AccId = accId,
            DrAmount = dr,
            CrAmount = cr,
            RefType = "CustomerPayment",
            RefTrId = model.Id,
            Narration = narration,
            BranchId = model.BranchId,
            ClientId = model.CustomerId
        };
    }
}
