/*
 * Records post-dated cheque payments to vendors. Each write runs in its own database transaction,
 * in this order: check the user's right, validate or load the record, change the master row and
 * its detail rows, recompute the payment status of each bill or opening balance involved, post a
 * balanced pair of journal lines, write an activity log entry, and commit. A record starts as
 * Pending when added. Clear, bounce and cancel each require Pending and move the record to another
 * status, so it can only be edited before any of them. Reads add branch, vendor, currency and
 * account names for display.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    // Post-dated cheque payment (to a vendor).
    // On issue: Dr Accounts Payable / Cr PDC Payable (liability). On clear: Dr PDC Payable, Cr the account the cheque was paid from.
    // On bounce/cancel: Dr PDC Payable / Cr Accounts Payable (the cheque is gone; the payable returns to the vendor).
    public class PDCPaymentRepository : TransactionRepoBase, IPDCPaymentRepository
    {
        public PDCPaymentRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// Runs before any connection is opened, so a bad request fails without starting a
        /// transaction. Only allocations with a positive PayAmount satisfy the "at least one bill"
        /// rule, but the total compared against Amount sums every allocation in the list.
        /// </summary>
        private static void Validate(PDCPaymentMaster model)
        {
            if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
            if (model.VendorId <= 0) throw new InvalidOperationException("Vendor is required.");
            if (string.IsNullOrWhiteSpace(model.ChequeNumber)) throw new InvalidOperationException("Cheque number is required.");
            if (model.Amount <= 0) throw new InvalidOperationException("Amount must be greater than zero.");
            if (model.Allocations == null || !model.Allocations.Any(a => a.PayAmount > 0)) throw new InvalidOperationException("Allocate the cheque against at least one bill.");
            // Both sides are rounded to 4 places before comparing. For a cheque of 100,
            // allocations summing to 100.00001 round to 100.0000 and pass, while 100.001 fails.
            if (Math.Round(model.Allocations.Sum(a => a.PayAmount), 4) != Math.Round(model.Amount, 4)) throw new InvalidOperationException("Allocated amount must equal the cheque amount.");
        }

        /// <summary>
        /// Issues a new PDC payment and returns true when the insert produced a positive id. Every
        /// step after BeginTransaction is rolled back together if any step throws. This includes a
        /// missing preference account that is only found after the master and detail rows are
        /// already inserted.
        /// </summary>
        public async Task<bool> AddAsync(PDCPaymentMaster model)
        {
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.PDCPayments, "PDC payments");
            Validate(model);
            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Passes the vendor, the currency and the positively allocated bill or
                // opening-balance ids to the shared check. It names the bill table, the
                // opening-balance table and the VendorId column to look in.
                await EnsureAllocationsMatchAsync(cn, transaction, "TblBillMaster", "TblVendorOpeningBalance", "VendorId", model.VendorId, model.CurrencyId,
                    model.Allocations.Where(a => a.PayAmount > 0).Select(a => (a.BillId, a.OpeningBalanceId)));

                // The voucher type is set before numbering because AssignVoucherNoAsync receives
                // it, together with the TblPDCPayment.VchNo column, to assign the number within
                // this transaction.
                model.VchTypeId = (int)VoucherType.PDCPayment;
                var vch = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblPDCPayment", "VchNo");
                model.VchNo = vch.VchNo;
                model.FullVchNo = vch.FullVchNo;
                // New cheques start Pending, the only status that UpdateAsync, ClearAsync and
                // BounceOrCancelAsync accept.
                model.Status = PDCPaymentStatus.Pending;

                const string sql = @"
INSERT INTO `TblPDCPayment`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `VendorId`, `CurrencyId`, `ExchangeRate`,
 `ChequeNumber`, `ChequeDate`, `DraweeBankName`, `Amount`, `Status`, `Note`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @VendorId, @CurrencyId, @ExchangeRate,
 @ChequeNumber, @ChequeDate, @DraweeBankName, @Amount, @Status, @Note, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                // LAST_INSERT_ID() in the same batch returns the key just generated on this
                // connection. The status enum is cast to int for the column.
                var newId = await cn.ExecuteScalarAsync<int>(sql, new { model.VchTypeId, model.VchNo, model.FullVchNo, model.VchDateTime, model.BranchId, model.VendorId, model.CurrencyId, model.ExchangeRate, model.ChequeNumber, model.ChequeDate, model.DraweeBankName, model.Amount, Status = (int)model.Status, model.Note, model.UserIdAdd }, transaction);
                model.Id = newId;

                // Allocations of zero or less are skipped, matching the ids given to the
                // allocation check. Each detail row is inserted before its recalculation so the
                // new amount is in the sum that recalculation reads. An allocation carrying both a
                // BillId and an OpeningBalanceId triggers only the bill recalculation.
                foreach (var alloc in model.Allocations.Where(a => a.PayAmount > 0))
                {
                    alloc.PDCPaymentId = newId;
                    const string allocSql = "INSERT INTO `TblPDCPaymentDetail` (`PDCPaymentId`, `BillId`, `OpeningBalanceId`, `PayAmount`) VALUES (@PDCPaymentId, @BillId, @OpeningBalanceId, @PayAmount);";
                    await cn.ExecuteAsync(allocSql, new { alloc.PDCPaymentId, alloc.BillId, alloc.OpeningBalanceId, alloc.PayAmount }, transaction);

                    if (alloc.BillId.HasValue)
                        await RecalculateBillPaymentStatusAsync(cn, transaction, alloc.BillId.Value);
                    else if (alloc.OpeningBalanceId.HasValue)
                        await RecalculateVendorOpeningBalancePaymentStatusAsync(cn, transaction, alloc.OpeningBalanceId.Value);
                }

                const string prefSql = "SELECT `AccIdPayable`, `AccIdPDCPayable` FROM `TblPreference` WHERE `Id` = 1;";
                // The preference row with Id 1 supplies both ledger accounts. QuerySingleAsync
                // throws if that row is absent, and a null in either column aborts the whole
                // issue.
                var accounts = await cn.QuerySingleAsync<(int? AccIdPayable, int? AccIdPDCPayable)>(prefSql, transaction: transaction);
                if (accounts.AccIdPayable == null) throw new InvalidOperationException("Default Accounts Payable account is not configured in Preferences.");
                if (accounts.AccIdPDCPayable == null) throw new InvalidOperationException("PDC Payable account is not configured in Preferences.");

                // Journal amounts are in base currency: cheque amount times exchange rate, rounded
                // to 4 places. For example, 1,000 at 3.6725 gives 3,672.5000. Both lines use this
                // same value, so the pair balances.
                var amountBase = Math.Round(model.Amount * model.ExchangeRate, 4);
                // Both lines carry RefType "PDCPayment" and this record's id, the same key that
                // cancel later passes to ClearJournalEntriesAsync. ClientId holds the vendor id.
                var journals = new List<JournalEntry>
                {
                    new() { TranDate = model.VchDateTime, AccId = accounts.AccIdPayable.Value, DrAmount = amountBase, CrAmount = 0, RefType = "PDCPayment", RefTrId = newId, Narration = "PDC Payment " + model.FullVchNo + " - Cheque #" + model.ChequeNumber, BranchId = model.BranchId, ClientId = model.VendorId },
                    new() { TranDate = model.VchDateTime, AccId = accounts.AccIdPDCPayable.Value, DrAmount = 0, CrAmount = amountBase, RefType = "PDCPayment", RefTrId = newId, Narration = "PDC Payment " + model.FullVchNo + " - Cheque #" + model.ChequeNumber, BranchId = model.BranchId, ClientId = model.VendorId }
                };
                await PostJournalEntriesAsync(cn, transaction, journals, false);

                // The log is written inside the transaction, so it commits or rolls back with the
                // data.
                await ActivityLogHelper.LogAsync(cn, transaction, "PDCPayment", newId, "Issued", "PDC Payment " + model.FullVchNo + " issued for " + model.Amount.ToString("N2") + ", cheque #" + model.ChequeNumber + " dated " + model.ChequeDate.ToString("dd-MMM-yyyy") + ".", model.UserIdAdd);
                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                // Rollback undoes every insert and status change. The exception is rethrown with
                // the same message and the original as inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Rewrites a Pending PDC payment. The header is updated in place, the detail rows are
        /// replaced, and status is recomputed for the union of old and new targets, so a bill
        /// dropped from this cheque gets its lower paid amount back. VchTypeId, VchNo, FullVchNo
        /// and Status are not written, so the number assigned on add stays. Returns whether the
        /// header UPDATE affected a row.
        /// </summary>
        public async Task<bool> UpdateAsync(PDCPaymentMaster model)
        {
            await EnsureModifyRightAsync(model.UserIdModify, AppActivity.PDCPayments, "TblPDCPayment", model.Id, "PDC payment", false);
            Validate(model);
            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                const string statusSql = "SELECT `Status` FROM `TblPDCPayment` WHERE `Id` = @Id;";
                // A missing row yields null, which becomes "Not found.". Status is read inside the
                // transaction before anything changes.
                var status = await cn.ExecuteScalarAsync<int?>(statusSql, new { model.Id }, transaction) ?? throw new InvalidOperationException("Not found.");
                if (status != (int)PDCPaymentStatus.Pending)
                    throw new InvalidOperationException("Only Pending PDC payments can be edited. Bounce or cancel this one and create a new one instead.");

                await EnsureAllocationsMatchAsync(cn, transaction, "TblBillMaster", "TblVendorOpeningBalance", "VendorId", model.VendorId, model.CurrencyId,
                    model.Allocations.Where(a => a.PayAmount > 0).Select(a => (a.BillId, a.OpeningBalanceId)));

                // Old targets must be read before the delete below. Without them, bills removed
                // from this cheque would keep the status computed while they were still allocated.
                const string oldSql = "SELECT `BillId`, `OpeningBalanceId` FROM `TblPDCPaymentDetail` WHERE `PDCPaymentId` = @Id;";
                var oldAllocations = (await cn.QueryAsync<(int? BillId, int? OpeningBalanceId)>(oldSql, new { model.Id }, transaction)).ToList();

                const string sql = @"
UPDATE `TblPDCPayment` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `VendorId` = @VendorId,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    `ChequeNumber` = @ChequeNumber, `ChequeDate` = @ChequeDate, `DraweeBankName` = @DraweeBankName,
    `Amount` = @Amount, `Note` = @Note, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(sql, new { model.VchDateTime, model.BranchId, model.VendorId, model.CurrencyId, model.ExchangeRate, model.ChequeNumber, model.ChequeDate, model.DraweeBankName, model.Amount, model.Note, model.UserIdModify, model.Id }, transaction);

                // Delete-then-insert replaces every allocation, and the new rows take this
                // record's id. Zero-amount allocations are again not stored.
                const string deleteSql = "DELETE FROM `TblPDCPaymentDetail` WHERE `PDCPaymentId` = @Id;";
                await cn.ExecuteAsync(deleteSql, new { model.Id }, transaction);
                foreach (var alloc in model.Allocations.Where(a => a.PayAmount > 0))
                {
                    alloc.PDCPaymentId = model.Id;
                    const string allocSql = "INSERT INTO `TblPDCPaymentDetail` (`PDCPaymentId`, `BillId`, `OpeningBalanceId`, `PayAmount`) VALUES (@PDCPaymentId, @BillId, @OpeningBalanceId, @PayAmount);";
                    await cn.ExecuteAsync(allocSql, new { alloc.PDCPaymentId, alloc.BillId, alloc.OpeningBalanceId, alloc.PayAmount }, transaction);
                }

                // Union already drops duplicates, so a bill in both sets is recalculated once: old
                // {5,7} and new {7,9} gives 5, 7, 9. These sets take every new allocation with an
                // id, including zero-amount ones, and recalculation only reads stored rows.
                foreach (var billId in oldAllocations.Where(a => a.BillId.HasValue).Select(a => a.BillId!.Value).Union(model.Allocations.Where(a => a.BillId.HasValue).Select(a => a.BillId!.Value)).Distinct())
                    await RecalculateBillPaymentStatusAsync(cn, transaction, billId);
                foreach (var obId in oldAllocations.Where(a => a.OpeningBalanceId.HasValue).Select(a => a.OpeningBalanceId!.Value).Union(model.Allocations.Where(a => a.OpeningBalanceId.HasValue).Select(a => a.OpeningBalanceId!.Value)).Distinct())
                    await RecalculateVendorOpeningBalancePaymentStatusAsync(cn, transaction, obId);

                const string prefSql = "SELECT `AccIdPayable`, `AccIdPDCPayable` FROM `TblPreference` WHERE `Id` = 1;";
                var accounts = await cn.QuerySingleAsync<(int? AccIdPayable, int? AccIdPDCPayable)>(prefSql, transaction: transaction);
                if (accounts.AccIdPayable == null) throw new InvalidOperationException("Default Accounts Payable account is not configured in Preferences.");
                if (accounts.AccIdPDCPayable == null) throw new InvalidOperationException("PDC Payable account is not configured in Preferences.");

                // Posting uses the updated amount and exchange rate. The last argument is false,
                // as in AddAsync, while clear, bounce and cancel pass true.
                var amountBase = Math.Round(model.Amount * model.ExchangeRate, 4);
                var journals = new List<JournalEntry>
                {
                    new() { TranDate = model.VchDateTime, AccId = accounts.AccIdPayable.Value, DrAmount = amountBase, CrAmount = 0, RefType = "PDCPayment", RefTrId = model.Id, Narration = "PDC Payment " + model.FullVchNo + " - Cheque #" + model.ChequeNumber, BranchId = model.BranchId, ClientId = model.VendorId },
                    new() { TranDate = model.VchDateTime, AccId = accounts.AccIdPDCPayable.Value, DrAmount = 0, CrAmount = amountBase, RefType = "PDCPayment", RefTrId = model.Id, Narration = "PDC Payment " + model.FullVchNo + " - Cheque #" + model.ChequeNumber, BranchId = model.BranchId, ClientId = model.VendorId }
                };
                await PostJournalEntriesAsync(cn, transaction, journals, false);
                // The log user falls back to UserIdAdd when UserIdModify is null.
                await ActivityLogHelper.LogAsync(cn, transaction, "PDCPayment", model.Id, "Modified", "PDC Payment " + model.FullVchNo + " was modified.", model.UserIdModify ?? model.UserIdAdd);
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
            }
        }

        /// <summary>
        /// Marks a Pending cheque as Cleared and records the account it was paid from and the
        /// clearing date. It then posts the second leg: debit PDC Payable and credit
        /// clearedFromAccId, dated clearedDate. Returns whether the status UPDATE affected a row.
        /// </summary>
        public async Task<bool> ClearAsync(int id, int clearedFromAccId, DateTime clearedDate, int userId)
        {
            await EnsureRightAsync(userId, AppActivity.PDCPayments, RightType.Update, "clear PDC payments");
            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The stored row, not caller data, supplies amount, rate, branch, vendor and
                // voucher number for the journal. It is read inside the transaction, so the
                // Pending check and the update see the same state.
                var existing = await GetByIdInternalAsync(cn, transaction, id);
                if (existing == null) throw new InvalidOperationException("Not found.");
                if (existing.Status != PDCPaymentStatus.Pending) throw new InvalidOperationException("Only Pending PDC payments can be cleared.");

                const string sql = "UPDATE `TblPDCPayment` SET `Status` = @Status, `ClearedFromAccId` = @ClearedFromAccId, `ClearedDate` = @ClearedDate, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(sql, new { Status = (int)PDCPaymentStatus.Cleared, ClearedFromAccId = clearedFromAccId, ClearedDate = clearedDate, UserId = userId, Id = id }, transaction);

                const string prefSql = "SELECT `AccIdPDCPayable` FROM `TblPreference` WHERE `Id` = 1;";
                // Only the PDC Payable account is looked up. The credit account is the caller's
                // clearedFromAccId, used as given.
                var pdcPayableAccId = await cn.ExecuteScalarAsync<int?>(prefSql, transaction: transaction);
                if (pdcPayableAccId == null) throw new InvalidOperationException("PDC Payable account is not configured in Preferences.");

                // For example, a stored amount of 2,000 at rate 1 gives 2,000.0000 on both the
                // debit and the credit.
                var amountBase = Math.Round(existing.Amount * existing.ExchangeRate, 4);
                var journals = new List<JournalEntry>
                {
                    new() { TranDate = clearedDate, AccId = pdcPayableAccId.Value, DrAmount = amountBase, CrAmount = 0, RefType = "PDCPayment", RefTrId = id, Narration = "PDC Cleared " + existing.FullVchNo + " - Cheque #" + existing.ChequeNumber, BranchId = existing.BranchId, ClientId = existing.VendorId },
                    new() { TranDate = clearedDate, AccId = clearedFromAccId, DrAmount = 0, CrAmount = amountBase, RefType = "PDCPayment", RefTrId = id, Narration = "PDC Cleared " + existing.FullVchNo + " - Cheque #" + existing.ChequeNumber, BranchId = existing.BranchId, ClientId = existing.VendorId }
                };
                await PostJournalEntriesAsync(cn, transaction, journals, true);

                // Logged inside the transaction, with the stored amount formatted to two decimals.
                await ActivityLogHelper.LogAsync(cn, transaction, "PDCPayment", id, "Cleared", "Cheque #" + existing.ChequeNumber + " cleared from account, " + existing.Amount.ToString("N2") + ".", userId);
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
            }
        }

        /// <summary>
        /// Bounce takes the shared path with isCancel false. It needs only the Update right checked
        /// there, and it always reverses by posting journals, because the cancel-journal mode is
        /// read only when cancelling.
        /// </summary>
        public Task<bool> BounceAsync(int id, string reason, int userId) => BounceOrCancelAsync(id, reason, userId, isCancel: false);

        /// <summary>
        /// Moves a Pending cheque to Bounced or Cancelled and undoes the issue-time posting, either
        /// by posting a reversal or by clearing the entries. It then recomputes the status of each
        /// allocated bill or opening balance so they reflect the new cheque status. Returns whether
        /// the status UPDATE affected a row.
        /// </summary>
        private async Task<bool> BounceOrCancelAsync(int id, string reason, int userId, bool isCancel)
        {
            await EnsureRightAsync(userId, AppActivity.PDCPayments, RightType.Update, isCancel ? "cancel PDC payments" : "bounce PDC payments");
            using var cn = DapperConnection();
            if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                var existing = await GetByIdInternalAsync(cn, transaction, id);
                if (existing == null) throw new InvalidOperationException("Not found.");
                if (existing.Status != PDCPaymentStatus.Pending) throw new InvalidOperationException(isCancel ? "Only Pending PDC payments can be cancelled." : "Only Pending PDC payments can be marked as bounced.");
                var newStatus = isCancel ? PDCPaymentStatus.Cancelled : PDCPaymentStatus.Bounced;

                // BounceReason stores the reason for both outcomes. On cancel, the reason already
                // carries the "Cancelled: " prefix added by CancelAsync.
                const string sql = "UPDATE `TblPDCPayment` SET `Status` = @Status, `BounceReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(sql, new { Status = (int)newStatus, Reason = reason, UserId = userId, Id = id }, transaction);

                // For a cancel, the configured cancel-journal mode decides. In Clear mode, the
                // PDCPayment entries for this id are handed to ClearJournalEntriesAsync instead of
                // being reversed. Because && short-circuits, a bounce never reads the mode.
                if (isCancel && await GetCancelJournalModeAsync(cn, transaction) == CancelJournalMode.Clear)
                {
                    await ClearJournalEntriesAsync(cn, transaction, "PDCPayment", id, "cancelled");
                }
                else
                {
                    const string prefSql = "SELECT `AccIdPayable`, `AccIdPDCPayable` FROM `TblPreference` WHERE `Id` = 1;";
                    var accounts = await cn.QuerySingleAsync<(int? AccIdPayable, int? AccIdPDCPayable)>(prefSql, transaction: transaction);
                    if (accounts.AccIdPayable == null) throw new InvalidOperationException("Default Accounts Payable account is not configured in Preferences.");
                    if (accounts.AccIdPDCPayable == null) throw new InvalidOperationException("PDC Payable account is not configured in Preferences.");

                    // The reversal mirrors the issue posting at the stored amount times rate:
                    // debit PDC Payable, credit Accounts Payable. It is dated today, not on the
                    // voucher or cheque date.
                    var amountBase = Math.Round(existing.Amount * existing.ExchangeRate, 4);
                    var label = isCancel ? "Cancelled" : "Bounced";
                    // The reason is appended to the narration, for example "PDC Bounced <voucher>
                    // - Cheque #<number> - insufficient funds".
                    var narration = "PDC " + label + " " + existing.FullVchNo + " - Cheque #" + existing.ChequeNumber + " - " + reason;
                    var journals = new List<JournalEntry>
                    {
                        new() { TranDate = DateTime.Today, AccId = accounts.AccIdPDCPayable.Value, DrAmount = amountBase, CrAmount = 0, RefType = "PDCPayment", RefTrId = id, Narration = narration, BranchId = existing.BranchId, ClientId = existing.VendorId },
                        new() { TranDate = DateTime.Today, AccId = accounts.AccIdPayable.Value, DrAmount = 0, CrAmount = amountBase, RefType = "PDCPayment", RefTrId = id, Narration = narration, BranchId = existing.BranchId, ClientId = existing.VendorId }
                    };
                    await PostJournalEntriesAsync(cn, transaction, journals, true);
                }

                // Allocations come from the stored detail rows loaded above, so this covers
                // exactly what was issued. It runs after the status update, so the recalculation
                // sums see the new status.
                foreach (var alloc in existing.Allocations)
                {
                    if (alloc.BillId.HasValue) await RecalculateBillPaymentStatusAsync(cn, transaction, alloc.BillId.Value);
                    else if (alloc.OpeningBalanceId.HasValue) await RecalculateVendorOpeningBalancePaymentStatusAsync(cn, transaction, alloc.OpeningBalanceId.Value);
                }

                // Log action and text switch on isCancel, and the reason is quoted as passed in.
                await ActivityLogHelper.LogAsync(cn, transaction, "PDCPayment", id, isCancel ? "Cancelled" : "Bounced", "Cheque #" + existing.ChequeNumber + " " + (isCancel ? "cancelled" : "bounced") + ". Reason: " + reason + ".", userId);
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
            }
        }

        /// <summary>
        /// Checks the cancel right first, and the shared path then checks the Update right too, so
        /// cancelling needs both. The prefixed reason appears in BounceReason, the narration and
        /// the log, for example "Reason: Cancelled: wrong vendor.".
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.PDCPayments, "PDC payments");
            return await BounceOrCancelAsync(id, "Cancelled: " + reason, userId, isCancel: true);
        }

        /// <summary>
        /// Recomputes a bill's PaymentStatus from stored rows. Paid is the sum of vendor payment
        /// details whose master status is not 3, plus PDC details whose PDC status is 1 or 2. A
        /// total within 0.005 counts as Paid: for a total of 500, 499.996 gives Paid, 120 gives
        /// Partial and 0 gives Unpaid. QuerySingleAsync throws for an unknown bill id, which rolls
        /// back the caller's transaction.
        /// </summary>
        private async Task RecalculateBillPaymentStatusAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, int billId)
        {
            const string sql = @"
SELECT b.`TotalAmountWithTax`,
       COALESCE((SELECT SUM(d.PayAmount) FROM TblVendorPaymentDetail d INNER JOIN TblVendorPaymentMaster pm ON pm.Id = d.PaymentId AND pm.Status <> 3 /* Cancelled */ WHERE d.BillId = b.Id), 0) +
       COALESCE((SELECT SUM(pd.PayAmount) FROM TblPDCPaymentDetail pd INNER JOIN TblPDCPayment p ON pd.PDCPaymentId = p.Id WHERE pd.BillId = b.Id AND p.Status IN (1,2)), 0) AS TotalPaid
FROM `TblBillMaster` b WHERE b.`Id` = @Id;";
            var (total, paid) = await cn.QuerySingleAsync<(decimal Total, decimal Paid)>(sql, new { Id = billId }, transaction);
            var newStatus = paid >= total - 0.005m ? PaymentStatus.Paid : (paid > 0 ? PaymentStatus.Partial : PaymentStatus.Unpaid);
            const string updSql = "UPDATE `TblBillMaster` SET `PaymentStatus` = @Status WHERE `Id` = @Id;";
            await cn.ExecuteAsync(updSql, new { Status = (int)newStatus, Id = billId }, transaction);
        }

        /// <summary>
        /// Applies the same rule as the bill version to a vendor opening balance's Amount, summing
        /// details keyed by OpeningBalanceId, and writes the result to TblVendorOpeningBalance.
        /// </summary>
        private async Task RecalculateVendorOpeningBalancePaymentStatusAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, int openingBalanceId)
        {
            const string sql = @"
SELECT ob.`Amount`,
       COALESCE((SELECT SUM(d.PayAmount) FROM TblVendorPaymentDetail d INNER JOIN TblVendorPaymentMaster pm ON pm.Id = d.PaymentId AND pm.Status <> 3 /* Cancelled */ WHERE d.OpeningBalanceId = ob.Id), 0) +
       COALESCE((SELECT SUM(pd.PayAmount) FROM TblPDCPaymentDetail pd INNER JOIN TblPDCPayment p ON pd.PDCPaymentId = p.Id WHERE pd.OpeningBalanceId = ob.Id AND p.Status IN (1,2)), 0) AS TotalPaid
FROM `TblVendorOpeningBalance` ob WHERE ob.`Id` = @Id;";
            var (total, paid) = await cn.QuerySingleAsync<(decimal Total, decimal Paid)>(sql, new { Id = openingBalanceId }, transaction);
            var newStatus = paid >= total - 0.005m ? PaymentStatus.Paid : (paid > 0 ? PaymentStatus.Partial : PaymentStatus.Unpaid);
            const string updSql = "UPDATE `TblVendorOpeningBalance` SET `PaymentStatus` = @Status WHERE `Id` = @Id;";
            await cn.ExecuteAsync(updSql, new { Status = (int)newStatus, Id = openingBalanceId }, transaction);
        }

        /// <summary>
        /// Loads the raw record and its detail rows on the caller's connection and transaction, so
        /// the state checks see changes made earlier in the same transaction. Returns null when no
        /// row matches. Allocations is an empty list when the record has no details.
        /// </summary>
        private async Task<PDCPaymentMaster?> GetByIdInternalAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, int id)
        {
            const string sql = "SELECT * FROM `TblPDCPayment` WHERE `Id` = @Id;";
            var master = await cn.QuerySingleOrDefaultAsync<PDCPaymentMaster>(sql, new { Id = id }, transaction);
            if (master == null) return null;

            const string allocSql = "SELECT * FROM `TblPDCPaymentDetail` WHERE `PDCPaymentId` = @Id;";
            master.Allocations = (await cn.QueryAsync<PDCPaymentDetail>(allocSql, new { Id = id }, transaction)).ToList();
            return master;
        }

        /// <summary>
        /// Display read outside any transaction. Branch and vendor use inner joins, so a record
        /// whose branch or vendor row is missing returns null. Currency and cleared-from account
        /// use left joins and come back null when unset, as ClearedFromAccId is before clearing.
        /// </summary>
        public async Task<PDCPaymentMaster?> GetByIdAsync(int id)
        {
            const string sql = @"
SELECT p.*, b.`Name` AS BranchName, c.`ClientName` AS VendorName, c.`ClientCode` AS VendorCode,
       cur.`Code` AS CurrencyCode, a.`AccName` AS ClearedFromAccName
FROM `TblPDCPayment` p
INNER JOIN `TblBranch` b ON p.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON p.`VendorId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON p.`CurrencyId` = cur.`Id`
LEFT JOIN `TblAccount` a ON p.`ClearedFromAccId` = a.`Id`
WHERE p.`Id` = @Id;";
            var master = await GetDataSingleAsync<PDCPaymentMaster>(sql, new { Id = id });
            if (master == null) return null;

            // Each allocation gets the voucher number of whichever target it points to. The other
            // number stays null.
            const string allocSql = @"
SELECT pd.*, bl.`FullVchNo` AS BillFullVchNo, ob.`FullVchNo` AS OpeningBalanceFullVchNo
FROM `TblPDCPaymentDetail` pd
LEFT JOIN `TblBillMaster` bl ON pd.`BillId` = bl.`Id`
LEFT JOIN `TblVendorOpeningBalance` ob ON pd.`OpeningBalanceId` = ob.`Id`
WHERE pd.`PDCPaymentId` = @Id;";
            master.Allocations = (await GetDataListAsync<PDCPaymentDetail>(allocSql, new { Id = id })).ToList();
            return master;
        }

        /// <summary>
        /// Returns every PDC payment with no branch scope or limit, and without allocations.
        /// </summary>
        public async Task<IEnumerable<PDCPaymentMaster>> GetAllAsync()
        {
            // Ordered by cheque date ascending (nearest cheque first).
            const string sql = @"
SELECT p.*, b.`Name` AS BranchName, c.`ClientName` AS VendorName, c.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode
FROM `TblPDCPayment` p
INNER JOIN `TblBranch` b ON p.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON p.`VendorId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON p.`CurrencyId` = cur.`Id`
ORDER BY p.`ChequeDate` ASC;";
            return await GetDataListAsync<PDCPaymentMaster>(sql, null);
        }

        /// <summary>
        /// Branch scope is the intersection of the requested and accessible branches, or all
        /// accessible branches when none are requested. For example, requested {1,4} with access
        /// {1,2,3} gives {1}. An empty scope returns an empty result without querying.
        /// </summary>
        public async Task<IEnumerable<PDCPaymentMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            var branchFilter = (filter.BranchIds != null && filter.BranchIds.Any()) ? filter.BranchIds.Intersect(accessibleBranchIds).ToList() : accessibleBranchIds;
            if (!branchFilter.Any()) return Enumerable.Empty<PDCPaymentMaster>();

            // A null parameter disables its filter. Search matches the voucher number, vendor name
            // or cheque number anywhere in the text. The inner query orders by Id descending so
            // that a limit keeps the newest vouchers.
            const string sql = @"
SELECT x.* FROM (
SELECT p.*, b.`Name` AS BranchName, c.`ClientName` AS VendorName, c.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode
FROM `TblPDCPayment` p
INNER JOIN `TblBranch` b ON p.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON p.`VendorId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON p.`CurrencyId` = cur.`Id`
WHERE p.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR p.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR p.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR p.`Status` = @Status)
  AND (@SearchText IS NULL OR p.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR c.`ClientName` LIKE CONCAT('%', @SearchText, '%') OR p.`ChequeNumber` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY p.`Id` DESC";
            // LIMIT is added inside the subquery only when Limit has a value. The outer query then
            // re-sorts that slice by cheque date, so Limit 20 returns the 20 newest vouchers
            // ordered by cheque date, not the 20 nearest cheques.
            var query = sql + (filter.Limit.HasValue ? " LIMIT @Limit" : "") + @"
) x
ORDER BY x.`ChequeDate` ASC;";
            return await GetDataListAsync<PDCPaymentMaster>(query, new { BranchIds = branchFilter, filter.FromDate, filter.ToDate, filter.Status, filter.SearchText, filter.Limit });
        }
    }
}
