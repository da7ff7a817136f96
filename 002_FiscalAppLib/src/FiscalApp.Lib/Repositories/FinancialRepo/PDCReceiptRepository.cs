/*
 * Records post-dated cheques received from customers and moves each one through a Pending stage to
 * Cleared, Bounced or Cancelled, with each change made in one database transaction. Creating or
 * editing a receipt stores the cheque and its split across invoices or opening balances. It then
 * recomputes the payment status of each touched document and posts a journal pair that debits the
 * PDC receivable account and credits accounts receivable. Clearing, bouncing and cancelling all
 * require a Pending receipt and post the reversing or settling journal pair. Clearing and bouncing
 * re-read the stored receipt inside the transaction. Account ids come from the preference row with
 * Id 1, and the read methods add branch, customer and currency names for display.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.FinancialRepo;

/// <summary>
/// Repository for PDC receipts stored in TblPDCReceipt (header) and TblPDCReceiptDetail
/// (allocations). Connections, voucher numbering, journal posting, rights checks and cancel policy
/// come from TransactionRepoBase.
/// </summary>
public class PDCReceiptRepository : TransactionRepoBase, IPDCReceiptRepository
{
    public PDCReceiptRepository(MultiTenancyRep.ITenantContext tenantContext) : base(tenantContext) { }

    /// <summary>
    /// Checks the header and allocations before any connection is opened, so a failure here never
    /// touches the database. Only allocations with PayAmount above zero count. The sum of all
    /// PayAmounts must equal Amount after rounding both to 4 places: 600 + 400.00004 = 1000.00004,
    /// which rounds to 1000.0000 and matches an Amount of 1000.
    /// </summary>
    private void Validate(PDCReceiptMaster model)
    {
        if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
        if (model.CustomerId <= 0) throw new InvalidOperationException("Customer is required.");
        if (string.IsNullOrWhiteSpace(model.ChequeNumber)) throw new InvalidOperationException("Cheque number is required.");
        if (model.Amount <= 0) throw new InvalidOperationException("Amount must be greater than zero.");
        // An allocation list whose entries are all zero or negative is rejected here, since later
        // steps insert only positive rows.
        if (model.Allocations == null || !model.Allocations.Any(a => a.PayAmount > 0)) throw new InvalidOperationException("Allocate the cheque against at least one invoice.");
        // Rounding both sides to 4 places keeps tiny decimal noise from failing the match while a
        // real gap still fails.
        if (Math.Round(model.Allocations.Sum(a => a.PayAmount), 4) != Math.Round(model.Amount, 4))
            throw new InvalidOperationException("Allocated amount must equal the cheque amount.");
    }

    /// <summary>
    /// Creates a Pending receipt, its allocation rows, the status updates on the allocated
    /// documents and the opening journal pair. Returns true when a key was generated. The rights
    /// check and Validate run before the try block, so their exceptions reach the caller unwrapped.
    /// </summary>
    public async Task<bool> AddAsync(PDCReceiptMaster model)
    {
        await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.PDCReceipts, "PDC receipts");
        Validate(model);
        using var cn = DapperConnection();
        // BeginTransaction needs an open connection, and the base helper may hand back one that is
        // still closed.
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // Only positive allocations are passed, as (InvoiceId, OpeningBalanceId) pairs checked
            // against this customer and currency. This runs before any row is written, so a
            // failure here rolls back without a voucher number being stored.
            await EnsureAllocationsMatchAsync(cn, transaction, "TblInvoiceMaster", "TblCustomerOpeningBalance", "CustomerId", model.CustomerId, model.CurrencyId,
                model.Allocations.Where(a => a.PayAmount > 0).Select(a => (a.InvoiceId, a.OpeningBalanceId)));

            // The voucher type is fixed here and overrides whatever the caller set on the model.
            const int pdcVoucherTypeId = 47;
            model.VchTypeId = pdcVoucherTypeId;
            // Item1 is the numeric voucher number stored in VchNo, and Item2 is the formatted
            // FullVchNo used later in narrations and logs.
            var voucherNo = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblPDCReceipt", "VchNo");
            model.VchNo = voucherNo.Item1;
            model.FullVchNo = voucherNo.Item2;
            // New receipts always start Pending, which is the only state the edit, clear, bounce
            // and cancel paths accept.
            model.Status = PDCReceiptStatus.Pending;

            const string InsertMaster = @"
INSERT INTO `TblPDCReceipt`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `CustomerId`, `CurrencyId`, `ExchangeRate`,
 `ChequeNumber`, `ChequeDate`, `DraweeBankName`, `Amount`, `Status`, `Note`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @CustomerId, @CurrencyId, @ExchangeRate,
 @ChequeNumber, @ChequeDate, @DraweeBankName, @Amount, @Status, @Note, @UserIdAdd);
SELECT LAST_INSERT_ID();";
            // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection, so
            // the scalar returned is the key of this new row. Status is sent as its integer value
            // because the column stores the enum number.
            var newId = await cn.ExecuteScalarAsync<int>(InsertMaster, new
            {
                model.VchTypeId,
                model.VchNo,
                model.FullVchNo,
                model.VchDateTime,
                model.BranchId,
                model.CustomerId,
                model.CurrencyId,
                model.ExchangeRate,
                model.ChequeNumber,
                model.ChequeDate,
                model.DraweeBankName,
                model.Amount,
                Status = (int)model.Status,
                model.Note,
                model.UserIdAdd
            }, transaction: transaction);
            model.Id = newId;

            // The same positive filter as Validate is used, so zero-amount lines from the caller
            // are never stored.
            foreach (var alloc in model.Allocations.Where(a => a.PayAmount > 0))
            {
                alloc.PDCReceiptId = newId;
                const string InsertAlloc = "INSERT INTO `TblPDCReceiptDetail` (`PDCReceiptId`, `InvoiceId`, `OpeningBalanceId`, `PayAmount`) VALUES (@PDCReceiptId, @InvoiceId, @OpeningBalanceId, @PayAmount);";
                await cn.ExecuteAsync(InsertAlloc, new { alloc.PDCReceiptId, alloc.InvoiceId, alloc.OpeningBalanceId, alloc.PayAmount }, transaction);

                // The recalculation runs after the detail row is inserted, so its totals query
                // sees this allocation. An allocation carrying both ids only updates the invoice.
                if (alloc.InvoiceId.HasValue)
                    await RecalculateInvoicePaymentStatusAsync(cn, transaction, alloc.InvoiceId.Value);
                else if (alloc.OpeningBalanceId.HasValue)
                    await RecalculateOpeningBalancePaymentStatusAsync(cn, transaction, alloc.OpeningBalanceId.Value);
            }

            // QuerySingleAsync throws if the preference row is missing, and the null checks below
            // turn unset columns into readable errors that roll the transaction back.
            const string GetAccs = "SELECT `AccIdReceivable`, `AccIdPDCReceivable` FROM `TblPreference` WHERE `Id` = 1;";
            var accs = await cn.QuerySingleAsync<(int? AccIdReceivable, int? AccIdPDCReceivable)>(GetAccs, transaction: transaction);
            int receivableAccId = accs.AccIdReceivable ?? throw new InvalidOperationException("Default Accounts Receivable account is not configured in Preferences.");
            int pdcAccId = accs.AccIdPDCReceivable ?? throw new InvalidOperationException("PDC Receivable account is not configured in Preferences.");

            // The journal amount is the cheque amount times the exchange rate, rounded to 4
            // places: 1000 × 3.75 gives 3750.0000.
            var foreignAmount = Math.Round(model.Amount * model.ExchangeRate, 4);
            // Debit PDC receivable and credit accounts receivable for the same amount, so the pair
            // balances. Both lines are tagged RefType "PDCReceipt" with the new id, which is how
            // later cancel logic finds them.
            var journals = new List<JournalEntry>
            {
                new JournalEntry { TranDate = model.VchDateTime, AccId = pdcAccId, DrAmount = foreignAmount, CrAmount = 0, RefType = "PDCReceipt", RefTrId = newId, Narration = $"PDC Receipt {model.FullVchNo} - Cheque #{model.ChequeNumber}", BranchId = model.BranchId, ClientId = model.CustomerId },
                new JournalEntry { TranDate = model.VchDateTime, AccId = receivableAccId, DrAmount = 0, CrAmount = foreignAmount, RefType = "PDCReceipt", RefTrId = newId, Narration = $"PDC Receipt {model.FullVchNo} - Cheque #{model.ChequeNumber}", BranchId = model.BranchId, ClientId = model.CustomerId }
            };
            await PostJournalEntriesAsync(cn, transaction, journals);

            await ActivityLogHelper.LogAsync(cn, transaction, "PDCReceipt", newId, "Received",
                $"PDC Receipt {model.FullVchNo} received for {model.Amount:N2}, cheque #{model.ChequeNumber} dated {model.ChequeDate:dd-MMM-yyyy}.", model.UserIdAdd);
            transaction.Commit();
            return newId > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            // The rethrown exception keeps the message and wraps the original as InnerException,
            // so callers must look there for the specific exception type.
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Replaces the header fields and all allocations of a Pending receipt and then posts a journal
    /// pair. VchTypeId, VchNo, FullVchNo and Status are not in the UPDATE, so the voucher identity
    /// and state stay as stored. Returns true when the header row was updated.
    /// </summary>
    public async Task<bool> UpdateAsync(PDCReceiptMaster model)
    {
        await EnsureModifyRightAsync(model.UserIdModify, AppActivity.PDCReceipts, "TblPDCReceipt", model.Id, "PDC receipt");

        Validate(model);
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            const string GetStatus = "SELECT `Status` FROM `TblPDCReceipt` WHERE `Id` = @Id;";
            // A missing row makes the scalar null, which becomes "Not found." and rolls the
            // transaction back.
            var existingStatus = await cn.ExecuteScalarAsync<int?>(GetStatus, new { Id = model.Id }, transaction) ?? throw new InvalidOperationException("Not found.");
            if (existingStatus != (int)PDCReceiptStatus.Pending)
                throw new InvalidOperationException("Only Pending PDC receipts can be edited. Bounce or cancel this one and create a new one instead.");

            await EnsureAllocationsMatchAsync(cn, transaction, "TblInvoiceMaster", "TblCustomerOpeningBalance", "CustomerId", model.CustomerId, model.CurrencyId,
                model.Allocations.Where(a => a.PayAmount > 0).Select(a => (a.InvoiceId, a.OpeningBalanceId)));

            // The old allocations are read before they are deleted, so that documents dropped from
            // the split can still be recalculated below.
            const string GetOldAllocations = "SELECT `InvoiceId`, `OpeningBalanceId` FROM `TblPDCReceiptDetail` WHERE `PDCReceiptId` = @Id;";
            var oldAllocations = (await cn.QueryAsync<(int? InvoiceId, int? OpeningBalanceId)>(GetOldAllocations, new { Id = model.Id }, transaction)).ToList();

            const string UpdateMaster = @"
UPDATE `TblPDCReceipt` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `CustomerId` = @CustomerId,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    `ChequeNumber` = @ChequeNumber, `ChequeDate` = @ChequeDate, `DraweeBankName` = @DraweeBankName,
    `Amount` = @Amount, `Note` = @Note, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
            var rows = await cn.ExecuteAsync(UpdateMaster, new
            {
                model.VchDateTime,
                model.BranchId,
                model.CustomerId,
                model.CurrencyId,
                model.ExchangeRate,
                model.ChequeNumber,
                model.ChequeDate,
                model.DraweeBankName,
                model.Amount,
                model.Note,
                model.UserIdModify,
                model.Id
            }, transaction);

            // Allocations are replaced by delete-then-insert rather than matched row by row.
            const string DeleteAlloc = "DELETE FROM `TblPDCReceiptDetail` WHERE `PDCReceiptId` = @Id;";
            await cn.ExecuteAsync(DeleteAlloc, new { Id = model.Id }, transaction);

            foreach (var alloc in model.Allocations.Where(a => a.PayAmount > 0))
            {
                alloc.PDCReceiptId = model.Id;
                const string InsertAlloc = "INSERT INTO `TblPDCReceiptDetail` (`PDCReceiptId`, `InvoiceId`, `OpeningBalanceId`, `PayAmount`) VALUES (@PDCReceiptId, @InvoiceId, @OpeningBalanceId, @PayAmount);";
                await cn.ExecuteAsync(InsertAlloc, new { alloc.PDCReceiptId, alloc.InvoiceId, alloc.OpeningBalanceId, alloc.PayAmount }, transaction);
            }

            // The union of old and new invoice ids covers documents that gained, kept or lost an
            // allocation: old {10, 11} and new {11, 12} recalculates 10, 11 and 12. The new side
            // reads all model allocations, including zero-amount ones, which are just recalculated
            // with no stored share.
            var affectedInvoiceIds = oldAllocations.Where(a => a.InvoiceId.HasValue).Select(a => a.InvoiceId!.Value)
                .Union(model.Allocations.Where(a => a.InvoiceId.HasValue).Select(a => a.InvoiceId!.Value)).Distinct();
            foreach (var invId in affectedInvoiceIds)
                await RecalculateInvoicePaymentStatusAsync(cn, transaction, invId);
            // Same union for opening balances. Both loops run after the new detail rows exist, so
            // totals reflect the edited split.
            var affectedObIds = oldAllocations.Where(a => a.OpeningBalanceId.HasValue).Select(a => a.OpeningBalanceId!.Value)
                .Union(model.Allocations.Where(a => a.OpeningBalanceId.HasValue).Select(a => a.OpeningBalanceId!.Value)).Distinct();
            foreach (var obId in affectedObIds)
                await RecalculateOpeningBalancePaymentStatusAsync(cn, transaction, obId);

            const string GetAccs = "SELECT `AccIdReceivable`, `AccIdPDCReceivable` FROM `TblPreference` WHERE `Id` = 1;";
            var accs = await cn.QuerySingleAsync<(int? AccIdReceivable, int? AccIdPDCReceivable)>(GetAccs, transaction: transaction);
            int receivableAccId = accs.AccIdReceivable ?? throw new InvalidOperationException("Default Accounts Receivable account is not configured in Preferences.");
            int pdcAccId = accs.AccIdPDCReceivable ?? throw new InvalidOperationException("PDC Receivable account is not configured in Preferences.");

            // The amount is recomputed from the edited Amount and ExchangeRate, using the same
            // rounding as AddAsync.
            var foreignAmount = Math.Round(model.Amount * model.ExchangeRate, 4);
            var journals = new List<JournalEntry>
            {
                new JournalEntry { TranDate = model.VchDateTime, AccId = pdcAccId, DrAmount = foreignAmount, CrAmount = 0, RefType = "PDCReceipt", RefTrId = model.Id, Narration = $"PDC Receipt {model.FullVchNo} - Cheque #{model.ChequeNumber}", BranchId = model.BranchId, ClientId = model.CustomerId },
                new JournalEntry { TranDate = model.VchDateTime, AccId = receivableAccId, DrAmount = 0, CrAmount = foreignAmount, RefType = "PDCReceipt", RefTrId = model.Id, Narration = $"PDC Receipt {model.FullVchNo} - Cheque #{model.ChequeNumber}", BranchId = model.BranchId, ClientId = model.CustomerId }
            };
            await PostJournalEntriesAsync(cn, transaction, journals);

            // The log falls back to UserIdAdd when no modifying user is set.
            await ActivityLogHelper.LogAsync(cn, transaction, "PDCReceipt", model.Id, "Modified", $"PDC Receipt {model.FullVchNo} was modified.", model.UserIdModify ?? model.UserIdAdd);
            transaction.Commit();
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>Mark a pending cheque as cleared - the cleared-to account is debited and PDC Receivable is released.</summary>
    public async Task<bool> ClearAsync(int id, int clearedToAccId, DateTime clearedDate, int userId)
    {
        // Clearing is gated by the Delete right on PDC receipts.
        await EnsureRightAsync(userId, AppActivity.PDCReceipts, RightType.Delete, "clear PDC receipts");
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // The receipt is read through the open transaction so the status check and the amounts
            // used below come from the same consistent view as the update.
            var existing = await GetByIdInternalAsync(cn, transaction, id) ?? throw new InvalidOperationException("Not found.");
            if (existing.Status != PDCReceiptStatus.Pending) throw new InvalidOperationException("Only Pending PDC receipts can be cleared.");

            const string UpdateMaster = "UPDATE `TblPDCReceipt` SET `Status` = @Status, `ClearedToAccId` = @ClearedToAccId, `ClearedDate` = @ClearedDate, `UserIdModify` = @UserId WHERE `Id` = @Id;";
            var rows = await cn.ExecuteAsync(UpdateMaster, new
            {
                Status = (int)PDCReceiptStatus.Cleared,
                ClearedToAccId = clearedToAccId,
                ClearedDate = clearedDate,
                UserId = userId,
                Id = id
            }, transaction);

            const string GetPdcAcc = "SELECT `AccIdPDCReceivable` FROM `TblPreference` WHERE `Id` = 1;";
            // Only the PDC receivable account is needed here. The debit side is the caller-chosen
            // clearedToAccId.
            var pdcAccId = await cn.ExecuteScalarAsync<int?>(GetPdcAcc, transaction: transaction) ?? throw new InvalidOperationException("PDC Receivable account is not configured in Preferences.");

            // Uses the stored Amount and ExchangeRate, not caller input, so the settlement matches
            // what was posted on creation or the last edit.
            var foreignAmount = Math.Round(existing.Amount * existing.ExchangeRate, 4);
            // Debit the cleared-to account and credit PDC receivable, dated with clearedDate
            // rather than the voucher date.
            var journals = new List<JournalEntry>
            {
                new JournalEntry { TranDate = clearedDate, AccId = clearedToAccId, DrAmount = foreignAmount, CrAmount = 0, RefType = "PDCReceipt", RefTrId = id, Narration = $"PDC Cleared {existing.FullVchNo} - Cheque #{existing.ChequeNumber}", BranchId = existing.BranchId, ClientId = existing.CustomerId },
                new JournalEntry { TranDate = clearedDate, AccId = pdcAccId, DrAmount = 0, CrAmount = foreignAmount, RefType = "PDCReceipt", RefTrId = id, Narration = $"PDC Cleared {existing.FullVchNo} - Cheque #{existing.ChequeNumber}", BranchId = existing.BranchId, ClientId = existing.CustomerId }
            };
            await PostJournalEntriesAsync(cn, transaction, journals, isUpdate: true);

            await ActivityLogHelper.LogAsync(cn, transaction, "PDCReceipt", id, "Cleared", $"Cheque #{existing.ChequeNumber} cleared into account, {existing.Amount:N2}.", userId);
            transaction.Commit();
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>Mark a pending cheque as bounced (returned) - re-assigns the receivable, invoice payment_status recalculates to unpaid.</summary>
    public Task<bool> BounceAsync(int id, string reason, int userId) => BounceOrCancelAsync(id, reason, userId, isCancel: false);

    /// <summary>
    /// Shared path for bounce and cancel: it changes the status, either deletes or reverses the
    /// journal entries, and recomputes the allocated documents. The status UPDATE must come before
    /// the recalculation loop, because the totals queries filter PDC allocations by receipt status
    /// and read it within this transaction.
    /// </summary>
    private async Task<bool> BounceOrCancelAsync(int id, string reason, int userId, bool isCancel)
    {
        // Both bounce and cancel require the Delete right. CancelAsync also checks the cancel
        // right before reaching here, so cancelling needs both.
        await EnsureRightAsync(userId, AppActivity.PDCReceipts, RightType.Delete, isCancel ? "cancel PDC receipts" : "bounce PDC receipts");
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            var existing = await GetByIdInternalAsync(cn, transaction, id) ?? throw new InvalidOperationException("Not found.");
            if (existing.Status != PDCReceiptStatus.Pending)
                throw new InvalidOperationException(isCancel ? "Only Pending PDC receipts can be cancelled." : "Only Pending PDC receipts can be marked as bounced.");

            // The reason is stored in BounceReason for both outcomes. For cancels it already
            // carries the "Cancelled: " prefix added by CancelAsync.
            const string UpdateMaster = "UPDATE `TblPDCReceipt` SET `Status` = @Status, `BounceReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
            var rows = await cn.ExecuteAsync(UpdateMaster, new
            {
                Status = isCancel ? (int)PDCReceiptStatus.Cancelled : (int)PDCReceiptStatus.Bounced,
                Reason = reason,
                UserId = userId,
                Id = id
            }, transaction);

            // When the cancel policy is set to delete journal entries, the original PDC receivable entries are removed on cancellation.
            if (isCancel && await GetCancelJournalModeAsync(cn, transaction) == CancelJournalMode.Delete)
            {
                // Removes the journal rows tagged "PDCReceipt" with this id, which are the ones
                // posted on creation and edit.
                await ClearJournalEntriesAsync(cn, transaction, "PDCReceipt", id, "cancelled");
            }
            else
            {
                // Bounces, and cancels under the other policy, post a reversing pair instead of
                // deleting.
                const string GetAccs = "SELECT `AccIdReceivable`, `AccIdPDCReceivable` FROM `TblPreference` WHERE `Id` = 1;";
                var accs = await cn.QuerySingleAsync<(int? AccIdReceivable, int? AccIdPDCReceivable)>(GetAccs, transaction: transaction);
                int receivableAccId = accs.AccIdReceivable ?? throw new InvalidOperationException("Default Accounts Receivable account is not configured in Preferences.");
                int pdcAccId = accs.AccIdPDCReceivable ?? throw new InvalidOperationException("PDC Receivable account is not configured in Preferences.");

                var foreignAmount = Math.Round(existing.Amount * existing.ExchangeRate, 4);
                var narration = $"PDC {(isCancel ? "Cancelled" : "Bounced")} {existing.FullVchNo} - Cheque #{existing.ChequeNumber} - {reason}";

                // Debit accounts receivable and credit PDC receivable, undoing the creation pair.
                // The entries are dated DateTime.Today, not the voucher or cheque date.
                var journals = new List<JournalEntry>
                {
                    new JournalEntry { TranDate = DateTime.Today, AccId = receivableAccId, DrAmount = foreignAmount, CrAmount = 0, RefType = "PDCReceipt", RefTrId = id, Narration = narration, BranchId = existing.BranchId, ClientId = existing.CustomerId },
                    new JournalEntry { TranDate = DateTime.Today, AccId = pdcAccId, DrAmount = 0, CrAmount = foreignAmount, RefType = "PDCReceipt", RefTrId = id, Narration = narration, BranchId = existing.BranchId, ClientId = existing.CustomerId }
                };
                await PostJournalEntriesAsync(cn, transaction, journals, isUpdate: true);
            }

            // Releasing the allocation makes the parent invoice/opening balance unpaid again, automatically flipping its payment_status.
            foreach (var alloc in existing.Allocations)
            {
                // The detail rows are left in place. The recalculation drops them from the paid
                // total only through the receipt-status filter in its query.
                if (alloc.InvoiceId.HasValue)
                    await RecalculateInvoicePaymentStatusAsync(cn, transaction, alloc.InvoiceId.Value);
                else if (alloc.OpeningBalanceId.HasValue)
                    await RecalculateOpeningBalancePaymentStatusAsync(cn, transaction, alloc.OpeningBalanceId.Value);
            }

            await ActivityLogHelper.LogAsync(cn, transaction, "PDCReceipt", id, isCancel ? "Cancelled" : "Bounced",
                $"Cheque #{existing.ChequeNumber} {(isCancel ? "cancelled" : "bounced")}. Reason: {reason}.", userId);
            transaction.Commit();
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>Cancel a cheque that was never cleared or bounced - re-assigns the receivable, invoice payment_status recalculates to unpaid.</summary>
    public async Task<bool> CancelAsync(int id, string reason, int userId)
    {
        // The cancel right is checked first and the reason gets a "Cancelled: " prefix. With a
        // reason "wrong customer", the log reads "Reason: Cancelled: wrong customer."
        await EnsureCancelRightAsync(userId, AppActivity.PDCReceipts, "PDC receipts");
        return await BounceOrCancelAsync(id, $"Cancelled: {reason}", userId, isCancel: true);
    }
    /// <summary>
    /// Recomputes one invoice's PaymentStatus from scratch. Paid is the sum of customer payment
    /// details whose master status is not 3, plus PDC details whose receipt status is 1 or 2.
    /// Because it totals every source rather than adjusting a running value, calling it repeatedly
    /// for the same invoice gives the same result.
    /// </summary>
    private async Task RecalculateInvoicePaymentStatusAsync(IDbConnection cn, IDbTransaction transaction, int invoiceId)
    {
        const string GetTotals = @"
SELECT i.`TotalAmountWithTax`,
       COALESCE((SELECT SUM(d.PayAmount) FROM TblCustomerPaymentDetail d INNER JOIN TblCustomerPaymentMaster pm ON pm.Id = d.PaymentId AND pm.Status <> 3 /* Cancelled */ WHERE d.InvoiceId = i.Id), 0) +
       COALESCE((SELECT SUM(pd.PayAmount) FROM TblPDCReceiptDetail pd INNER JOIN TblPDCReceipt p ON pd.PDCReceiptId = p.Id WHERE pd.InvoiceId = i.Id AND p.Status IN (1,2)), 0) AS TotalPaid
FROM `TblInvoiceMaster` i WHERE i.`Id` = @Id;";
        // QuerySingleAsync throws when the invoice id has no row, which rolls back the caller's
        // transaction.
        var totals = await cn.QuerySingleAsync<(decimal TotalAmountWithTax, decimal TotalPaid)>(GetTotals, new { Id = invoiceId }, transaction);
        var total = totals.TotalAmountWithTax;
        var paid = totals.TotalPaid;

        // A half-cent tolerance marks near-complete payments as Paid. With a total of 500, paying
        // 499.996 gives Paid, 200 gives Partial and 0 gives Unpaid. A total of 0 with nothing paid
        // is Paid, since 0 ≥ -0.005.
        PaymentStatus status = paid >= total - 0.005m ? PaymentStatus.Paid : paid > 0 ? PaymentStatus.Partial : PaymentStatus.Unpaid;

        const string UpdStatus = "UPDATE `TblInvoiceMaster` SET `PaymentStatus` = @Status WHERE `Id` = @Id;";
        await cn.ExecuteAsync(UpdStatus, new { Status = (int)status, Id = invoiceId }, transaction);
    }

    /// <summary>
    /// Same calculation as the invoice version, using the opening balance's Amount and the
    /// OpeningBalanceId links. It follows the same status filters and the same 0.005 tolerance.
    /// </summary>
    private async Task RecalculateOpeningBalancePaymentStatusAsync(IDbConnection cn, IDbTransaction transaction, int openingBalanceId)
    {
        const string GetTotals = @"
SELECT ob.`Amount`,
       COALESCE((SELECT SUM(d.PayAmount) FROM TblCustomerPaymentDetail d INNER JOIN TblCustomerPaymentMaster pm ON pm.Id = d.PaymentId AND pm.Status <> 3 /* Cancelled */ WHERE d.OpeningBalanceId = ob.Id), 0) +
       COALESCE((SELECT SUM(pd.PayAmount) FROM TblPDCReceiptDetail pd INNER JOIN TblPDCReceipt p ON pd.PDCReceiptId = p.Id WHERE pd.OpeningBalanceId = ob.Id AND p.Status IN (1,2)), 0) AS TotalPaid
FROM `TblCustomerOpeningBalance` ob WHERE ob.`Id` = @Id;";
        var totals = await cn.QuerySingleAsync<(decimal Amount, decimal TotalPaid)>(GetTotals, new { Id = openingBalanceId }, transaction);
        var total = totals.Amount;
        var paid = totals.TotalPaid;

        PaymentStatus status = paid >= total - 0.005m ? PaymentStatus.Paid : paid > 0 ? PaymentStatus.Partial : PaymentStatus.Unpaid;

        const string UpdStatus = "UPDATE `TblCustomerOpeningBalance` SET `PaymentStatus` = @Status WHERE `Id` = @Id;";
        await cn.ExecuteAsync(UpdStatus, new { Status = (int)status, Id = openingBalanceId }, transaction);
    }

    /// <summary>
    /// Loads the header and its allocations through the caller's connection and transaction, so the
    /// state checks in clear, bounce and cancel see rows already changed in that transaction.
    /// Returns null when no header exists, without querying details.
    /// </summary>
    private async Task<PDCReceiptMaster?> GetByIdInternalAsync(IDbConnection cn, IDbTransaction transaction, int id)
    {
        const string GetMaster = "SELECT * FROM `TblPDCReceipt` WHERE `Id` = @Id;";
        const string GetAllocs = "SELECT * FROM `TblPDCReceiptDetail` WHERE `PDCReceiptId` = @Id;";

        var master = await cn.QuerySingleOrDefaultAsync<PDCReceiptMaster>(GetMaster, new { Id = id }, transaction);
        if (master == null) return null;
        var allocs = await cn.QueryAsync<PDCReceiptDetail>(GetAllocs, new { Id = id }, transaction);
        master.Allocations = allocs.ToList();
        return master;
    }

    /// <summary>
    /// Read path for display. It adds branch, customer, currency and cleared-to account names, plus
    /// the voucher numbers of allocated documents. Inner joins on branch and client mean a receipt
    /// whose branch or client row is missing comes back null. The cleared-to name is null until the
    /// receipt is cleared.
    /// </summary>
    public async Task<PDCReceiptMaster?> GetByIdAsync(int id)
    {
        const string GetMaster = @"
SELECT p.*, b.`Name` AS BranchName, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       cur.`Code` AS CurrencyCode, a.`AccName` AS ClearedToAccName
FROM `TblPDCReceipt` p
INNER JOIN `TblBranch` b ON p.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON p.`CustomerId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON p.`CurrencyId` = cur.`Id`
LEFT JOIN `TblAccount` a ON p.`ClearedToAccId` = a.`Id`
WHERE p.`Id` = @Id;";
        const string GetAllocs = @"
SELECT pd.*, i.`FullVchNo` AS InvoiceFullVchNo, ob.`FullVchNo` AS OpeningBalanceFullVchNo
FROM `TblPDCReceiptDetail` pd
LEFT JOIN `TblInvoiceMaster` i ON pd.`InvoiceId` = i.`Id`
LEFT JOIN `TblCustomerOpeningBalance` ob ON pd.`OpeningBalanceId` = ob.`Id`
WHERE pd.`PDCReceiptId` = @Id;";

        // Uses the base data helpers rather than a caller-supplied transaction.
        var master = await GetDataSingleAsync<PDCReceiptMaster>(GetMaster, new { Id = id });
        if (master == null) return null;
        var allocs = await GetDataListAsync<PDCReceiptDetail>(GetAllocs, new { Id = id });
        master.Allocations = allocs.ToList();
        return master;
    }

    /// <summary>
    /// Returns every receipt across all branches, ordered by cheque date with the earliest first.
    /// </summary>
    public async Task<IEnumerable<PDCReceiptMaster>> GetAllAsync()
    {
        const string GetLisiting = @"
SELECT p.*, b.`Name` AS BranchName, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode
FROM `TblPDCReceipt` p
INNER JOIN `TblBranch` b ON p.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON p.`CustomerId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON p.`CurrencyId` = cur.`Id`
ORDER BY p.`ChequeDate` ASC;";
        return await GetDataListAsync<PDCReceiptMaster>(GetLisiting, null);
    }

    /// <summary>
    /// Lists receipts limited to branches the caller may access. Requested branches are intersected
    /// with accessible ones: requested {1, 5} and accessible {1, 2, 3} gives {1}. No requested
    /// branches means all accessible ones, and an empty result set returns an empty list without
    /// querying.
    /// </summary>
    public async Task<IEnumerable<PDCReceiptMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
    {
        var effectiveBranchIds = filter.BranchIds != null && filter.BranchIds.Any()
            ? filter.BranchIds.Intersect(accessibleBranchIds).ToList() : accessibleBranchIds;
        if (!effectiveBranchIds.Any()) return Enumerable.Empty<PDCReceiptMaster>();

        // Each optional filter is written as "@Param IS NULL OR condition", so a null value in the
        // filter disables that condition. The search text matches the voucher number, customer
        // name or cheque number anywhere in the value.
        const string GetFiltered = @"
SELECT x.* FROM (
SELECT p.*, b.`Name` AS BranchName, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode
FROM `TblPDCReceipt` p
INNER JOIN `TblBranch` b ON p.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON p.`CustomerId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON p.`CurrencyId` = cur.`Id`
WHERE p.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR p.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR p.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR p.`Status` = @Status)
  AND (@SearchText IS NULL OR p.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR c.`ClientName` LIKE CONCAT('%', @SearchText, '%') OR p.`ChequeNumber` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY p.`Id` DESC";
        // LIMIT is applied inside the subquery, after ordering by Id descending, so it keeps the
        // newest N receipts. The outer query then re-sorts those N by cheque date ascending. A
        // Limit of 50 returns the 50 highest ids in cheque-date order.
        var sql = GetFiltered + (filter.Limit.HasValue ? " LIMIT @Limit" : "") + @"
) x
ORDER BY x.`ChequeDate` ASC;";
        // Dapper expands the BranchIds list into the IN clause, and the emptiness check above
        // prevents an empty list from reaching it.
        return await GetDataListAsync<PDCReceiptMaster>(sql, new { BranchIds = effectiveBranchIds, filter.FromDate, filter.ToDate, filter.Status, filter.SearchText, filter.Limit });
    }
}
