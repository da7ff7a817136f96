using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Lib.Repositories.CustomerRepo
{
    /// <summary>
    /// Repository for Customer Opening Balances.
    /// 
    /// Rules enforced here:
    ///   - A customer has at most one opening-balance row, looked up by CustomerId. Edits overwrite;
    ///     re-creates (after Cancel) overwrite the existing cancelled row too.
    ///   - The voucher number comes from the transaction counter of voucher type VchTypeIdCOB,
    ///     updated inside this same transaction.
    ///   - On save, the journal is re-posted in the same transaction:
    ///         amount > 0 (Receivable/Debtor): Dr Accounts Receivable / Cr Opening Balance Equity
    ///         amount &lt; 0 (Customer Credit): Dr Opening Balance Equity / Cr Accounts Receivable
    ///     If PaymentStatus is not OPEN (1) at cancel time, cancel is refused.
    ///     If Opening Balance is edited/cancelled/re-created after a payment has already been
    ///     allocated against it, the operation is refused with a clear error (re-apply rule).
    ///
    /// The zero-opening guard (amount = 0 is NOT a saveable record — customers with no opening
    /// balance simply have no row) is enforced by <see cref="Validate"/>.
    /// </summary>
    public class CustomerOpeningBalanceRepository : TransactionRepoBase, ICustomerOpeningBalanceRepository
    {
        /// <summary>
        /// This value is the RefType on posted journal entries and the key CancelJournalAsync and
        /// the activity log receive. Changing it detaches existing journal rows from this
        /// repository.
        /// </summary>
        private const string RefTypeName = "CustomerOpeningBalance";
        /// <summary>
        /// This value is stamped on every inserted row and selects the voucher counter.
        /// </summary>
        private const int VchTypeIdCOB = 44;

        #region Constructors

        public CustomerOpeningBalanceRepository(ITenantContext tenantContext) : base(tenantContext) { }

        #endregion Constructors

        #region Private helpers

        /// <summary>
        /// Negative amounts are allowed because they record customer credit. Only zero is rejected.
        /// </summary>
        private void Validate(CustomerOpeningBalanceMaster model)
        {
            if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
            if (model.CustomerId <= 0) throw new InvalidOperationException("Customer is required.");
            if (model.Amount == 0m) throw new InvalidOperationException("Amount cannot be zero.");
            if (model.CurrencyId <= 0) throw new InvalidOperationException("Currency is required.");
            if (model.ExchangeRate <= 0m) throw new InvalidOperationException("Exchange rate must be greater than zero.");
        }

        /// <summary>
        /// Locks and loads the single (Status-agnostic) opening-balance row for a customer, by the
        /// CustomerId column (unlike base-class helpers which assume an INT Id PK).
        /// </summary>
        private async Task<CustomerOpeningBalanceMaster?> LoadByCustomerForUpdateAsync(IDbConnection cn, IDbTransaction transaction, int customerId)
        {
            // QuerySingleOrDefaultAsync throws if the customer has more than one row, so the
            // one-row-per-customer rule is also checked here. FOR UPDATE holds the row lock until
            // commit or rollback, so concurrent saves for the same customer queue behind each
            // other.
            SqlQuery = "SELECT * FROM `TblCustomerOpeningBalance` WHERE `CustomerId` = @CustomerId FOR UPDATE;";
            return await cn.QuerySingleOrDefaultAsync<CustomerOpeningBalanceMaster>(SqlQuery, new { CustomerId = customerId }, transaction);
        }

        /// <summary>
        /// Re-apply rule: an Opening Balance that already has payments allocated against it
        /// (via <c>TblCustomerPaymentDetail</c> or <c>TblPDCReceiptDetail</c>) cannot be edited,
        /// overwritten, cancelled, or re-created. Throws if any non-cancelled payment or any
        /// pending/cleared PDC receipt still references this row.
        /// </summary>
        private async Task EnsureNoSettlementsAsync(IDbConnection cn, IDbTransaction transaction, CustomerOpeningBalanceMaster existing)
        {
            SqlQuery = @"
SELECT
    (SELECT COUNT(*) FROM `TblCustomerPaymentDetail` d
     INNER JOIN `TblCustomerPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` <> @Cancelled
     WHERE d.`OpeningBalanceId` = @Id)
  + (SELECT COUNT(*) FROM `TblPDCReceiptDetail` pd
     INNER JOIN `TblPDCReceipt` p ON p.`Id` = pd.`PDCReceiptId` AND p.`Status` IN (@Pending, @Cleared)
     WHERE pd.`OpeningBalanceId` = @Id);";
            // The count adds both sources. Customer payments count unless cancelled, and PDC
            // receipts count only while pending or cleared. One live payment plus one pending PDC
            // gives 2, and any total above zero blocks the change.
            int settlements = await cn.ExecuteScalarAsync<int>(SqlQuery, new { Id = existing.Id, Cancelled = (int)PymtStatus.Cancelled, Pending = (int)PDCReceiptStatus.Pending, Cleared = (int)PDCReceiptStatus.Cleared }, transaction);
            if (settlements > 0)
                throw new InvalidOperationException(
                    $"Opening balance {existing.FullVchNo} already has {settlements} payment(s) against it and cannot be changed.");
        }

        /// <summary>
        /// Inserts a brand-new active opening-balance row on an already-locked connection/transaction.
        /// Voucher number is assigned from the counter of VchTypeIdCOB inside the same transaction.
        /// </summary>
        private async Task InsertRowAsync(IDbConnection cn, IDbTransaction transaction, CustomerOpeningBalanceMaster model)
        {
            // The voucher type is forced so every inserted row draws from the same counter,
            // whatever the caller set.
            model.VchTypeId = VchTypeIdCOB;
            (int vchNo, string fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblCustomerOpeningBalance", "VchNo");
            model.VchNo = vchNo;
            model.FullVchNo = fullVchNo;
            // These values are set on the model as well as the row, because the caller reuses the
            // model for the journal and the returned result.
            model.PaymentStatus = PaymentStatus.Open;
            model.Status = 1;

            SqlQuery = @"
INSERT INTO `TblCustomerOpeningBalance` (`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `CustomerId`, `CurrencyId`, `ExchangeRate`, `Amount`, `PaymentStatus`, `Status`, `Note`, `UserIdAdd`)
VALUES (@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @CustomerId, @CurrencyId, @ExchangeRate, @Amount, @PaymentStatus, @Status, @Note, @UserIdAdd);
SELECT LAST_INSERT_ID();";
            // LAST_INSERT_ID() is scoped to this connection, so it returns this insert's id even
            // under concurrent inserts.
            model.Id = await cn.ExecuteScalarAsync<int>(SqlQuery, new
            {
                model.VchTypeId, model.VchNo, model.FullVchNo, model.VchDateTime,
                model.BranchId, model.CustomerId, model.CurrencyId, model.ExchangeRate, model.Amount,
                PaymentStatus = (int)model.PaymentStatus, model.Status, model.Note, model.UserIdAdd
            }, transaction);
        }

        /// <summary>
        /// Full-row overwrite of the customer's single opening-balance row — used by both
        /// edit (UpdateAsync, import onto an active row) and re-create (AddAsync or import onto a
        /// previously-cancelled row). Re-sets PaymentStatus to OPEN and clears any prior CancelReason.
        /// </summary>
        private async Task<int> OverwriteRowAsync(IDbConnection cn, IDbTransaction transaction, CustomerOpeningBalanceMaster model, int userId)
        {
            // The model is updated too, because callers keep using it after the overwrite.
            model.PaymentStatus = PaymentStatus.Open;
            model.Status = 1;
            SqlQuery = @"
UPDATE `TblCustomerOpeningBalance` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    `Amount` = @Amount, `Note` = @Note, `PaymentStatus` = @PaymentStatus, `Status` = 1, `CancelReason` = NULL, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
            // Returns the affected-row count. CustomerId, the voucher columns and UserIdAdd are
            // not written, so the stored row keeps them.
            return await cn.ExecuteAsync(SqlQuery, new
            {
                model.VchDateTime, model.BranchId, model.CurrencyId, model.ExchangeRate, model.Amount,
                model.Note, PaymentStatus = (int)model.PaymentStatus, UserId = userId, model.Id
            }, transaction);
        }

        /// <summary>
        /// Re-posts the Opening Balance voucher into the journal. Direction follows the sign of the
        /// base-currency amount (Amount * ExchangeRate): positive = Receivable (customer debtor),
        /// negative = Customer Credit (reverses the normal Dr/Cr).
        /// </summary>
        private async Task PostOpeningBalanceJournalAsync(IDbConnection cn, IDbTransaction transaction, CustomerOpeningBalanceMaster model)
        {
            // The accounts are resolved from Preferences here rather than passed in by the service,
            // so every caller (add, update, re-create after cancel) always uses the same accounts.
            SqlQuery = "SELECT `AccIdReceivable`, `AccIdOpeningBalanceEquity` FROM `TblPreference` WHERE `Id` = 1;";
            (int? rcvId, int? eqId) = await cn.QuerySingleAsync<(int?, int?)>(SqlQuery, null, transaction);
            // Either account missing aborts the whole save, because the exception rolls back the
            // enclosing transaction.
            if (!rcvId.HasValue) throw new InvalidOperationException("Default Accounts Receivable account is not configured in Preferences.");
            if (!eqId.HasValue) throw new InvalidOperationException("Opening Balance Equity account is not configured in Preferences.");
            int accIdReceivable = rcvId.Value;
            int accIdOpeningBalanceEquity = eqId.Value;

            // The journal is posted in base currency, rounded to 4 places with Math.Round's
            // default to-even rule. For example, Amount -250 at ExchangeRate 3.5 gives -875.0000.
            // That is negative, so the entries are Dr Opening Balance Equity 875 and Cr Accounts
            // Receivable 875.
            decimal baseAmount = Math.Round(model.Amount * model.ExchangeRate, 4);
            bool negative = baseAmount < 0m;
            decimal absAmount = Math.Abs(baseAmount);

            string narration = negative ? $"Opening Balance (Credit) {model.FullVchNo}" : $"Opening Balance {model.FullVchNo}";
            var entries = new List<JournalEntry>
            {
                new JournalEntry
                {
                    // Both entries use the voucher date, so editing VchDateTime moves the
                    // re-posted journal to the new date.
                    TranDate = model.VchDateTime,
                    AccId = negative ? accIdOpeningBalanceEquity : accIdReceivable,
                    DrAmount = absAmount, CrAmount = 0m,
                    RefType = RefTypeName, RefTrId = model.Id,
                    Narration = narration, BranchId = model.BranchId, ClientId = model.CustomerId
                },
                new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = negative ? accIdReceivable : accIdOpeningBalanceEquity,
                    DrAmount = 0m, CrAmount = absAmount,
                    RefType = RefTypeName, RefTrId = model.Id,
                    Narration = narration, BranchId = model.BranchId, ClientId = model.CustomerId
                }
            };
            // Both entries carry the same absAmount, so they balance by construction.
            await PostJournalEntriesAsync(cn, transaction, entries, throwIfUnbalanced: false);
        }

        #endregion Private helpers

        #region Public CRUD (Add = Save/Insert, Update = Edit, Cancel = soft-delete, no hard delete)

        /// <summary>
        /// Saves an opening balance. A customer has at most one Opening Balance.
        ///  - No existing row → insert a new one (new voucher number from the counter).
        ///  - Existing row, active (Status=1) → refused; the existing one must be edited or cancelled.
        ///  - Existing row, cancelled → RE-CREATE: overwrite that same row back to active, keeping
        ///    its id and voucher number. This keeps the customer within one row.
        /// In every path the journal is re-posted in the same transaction; the re-apply block (no
        /// payment already allocated against the row) applies to the re-create path.
        /// </summary>
        public async Task<bool> AddAsync(CustomerOpeningBalanceMaster model)
        {
            // The right is checked before validation and before any connection is opened.
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.CustomerOpeningBalanceOpening, "customer opening balances");
            Validate(model);
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                var existing = await LoadByCustomerForUpdateAsync(cn, transaction, model.CustomerId);

                // The property pattern is false for null, so this rejects only an existing active
                // row.
                if (existing is { Status: 1 })
                    throw new InvalidOperationException("An opening balance already exists for this customer. Edit or cancel the existing one instead.");

                // This branch is reached only for a non-active row, which is the cancelled one.
                if (existing != null)
                {
                    await EnsureNoSettlementsAsync(cn, transaction, existing);
                    // The voucher identity is carried over from the cancelled row.
                    // OverwriteRowAsync never writes VchTypeId, VchNo or FullVchNo, but the
                    // journal narration and the log both read FullVchNo from the model.
                    model.Id = existing.Id;
                    model.VchTypeId = existing.VchTypeId;
                    model.VchNo = existing.VchNo;
                    model.FullVchNo = existing.FullVchNo;
                    await OverwriteRowAsync(cn, transaction, model, model.UserIdAdd);
                }
                else
                {
                    await InsertRowAsync(cn, transaction, model);
                }

                // The journal is posted after the row is written because it needs model.Id for
                // RefTrId and FullVchNo for the narration.
                await PostOpeningBalanceJournalAsync(cn, transaction, model);
                await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, model.Id, "Created", $"Opening Balance {model.FullVchNo} recorded for {model.Amount:N2}.", model.UserIdAdd);

                transaction.Commit();
                // Success is judged by having an id, which both the insert and the re-create paths
                // set.
                return model.Id > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // Callers always receive a plain Exception with the original message. The original
                // exception, including an InvalidOperationException from the rule checks, is kept
                // as InnerException.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Updates an existing (active) Opening Balance. Refused if it has already been
        /// partially/fully settled (PaymentStatus not OPEN) or has any reference row in
        /// TblCustomerPaymentDetail / TblPDCReceiptDetail (re-apply rule).
        /// </summary>
        public async Task<bool> UpdateAsync(CustomerOpeningBalanceMaster model)
        {
            await EnsureModifyRightAsync(model.UserIdModify, AppActivity.CustomerOpeningBalanceOpening, "TblCustomerOpeningBalance", model.Id, "customer opening balance");
            Validate(model);
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // An edit locates the row by Id, not CustomerId, because the caller edits a
                // specific voucher.
                SqlQuery = "SELECT * FROM `TblCustomerOpeningBalance` WHERE `Id` = @Id FOR UPDATE;";
                var existing = await cn.QuerySingleOrDefaultAsync<CustomerOpeningBalanceMaster>(SqlQuery, new { model.Id }, transaction);
                if (existing == null) throw new InvalidOperationException("Not found.");
                if (existing.Status == 2) throw new InvalidOperationException("Cancelled opening balances cannot be edited.");
                // This is checked before the settlement count so a settled row gets this message
                // rather than the payment count.
                if (existing.PaymentStatus != PaymentStatus.Open) throw new InvalidOperationException("This opening balance has already been partially or fully settled and cannot be edited. Cancel and recreate it instead.");

                await EnsureNoSettlementsAsync(cn, transaction, existing);

                // CustomerId comes from the stored row, so an edit cannot move the balance to
                // another customer. The journal's ClientId follows it.
                model.CustomerId = existing.CustomerId;
                model.VchTypeId = existing.VchTypeId;
                model.VchNo = existing.VchNo;
                model.FullVchNo = existing.FullVchNo;
                // UserIdModify may be null, in which case the adding user is recorded as the
                // modifier.
                int userId = model.UserIdModify ?? model.UserIdAdd;

                int rows = await OverwriteRowAsync(cn, transaction, model, userId);
                await PostOpeningBalanceJournalAsync(cn, transaction, model);
                await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, model.Id, "Modified", $"Opening Balance {model.FullVchNo} was modified.", userId);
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
        /// Import-driven sibling of <see cref="AddAsync"/>, implementing the one-row-per-customer
        /// rule in a single transaction. This method only finds/overwrites/inserts the row and
        /// re-posts its journal, atomically per row:
        ///
        ///   - No existing row            → insert new (next voucher no.) + post journal → <c>Created</c>.
        ///   - Existing, active (Status=1), same amount, branch, date, currency and rate → leave
        ///     untouched → <c>Unchanged</c>.
        ///   - Existing, active (Status=1), anything different → overwrite same id/voucher,
        ///     re-post journal → <c>Overwritten</c> (PreviousAmount returned).
        ///   - Existing, cancelled → overwrite that same row back to active, keeping its id and
        ///     voucher number + re-post journal → <c>Created</c>.
        ///
        /// A row with payments allocated against it throws here and is reported as a row error.
        /// </summary>
        public async Task<OpeningBalanceUpsertResult> UpsertFromImportAsync(CustomerOpeningBalanceMaster model)
        {
            Validate(model);

            // Normalize to the column scales before comparing so a re-import with the same value
            // (as read from the workbook) doesn't spuriously look like a change.
            model.Amount = Math.Round(model.Amount, 4);
            // Amount is rounded to 4 places and ExchangeRate to 6, so 3.6725004 becomes 3.672500.
            // The existing values loaded below are compared against these rounded figures.
            model.ExchangeRate = Math.Round(model.ExchangeRate, 6);

            // This read runs outside the transaction and only decides which right to check. The
            // locked read further down decides which path is taken.
            SqlQuery = "SELECT `Id`, `Status` FROM `TblCustomerOpeningBalance` WHERE `CustomerId` = @CustomerId;";
            var found = await GetDataSingleAsync<(int Id, int Status)?>(SqlQuery, new { CustomerId = model.CustomerId });

            // A null result or a cancelled row falls to the create right. Only an active row needs
            // the modify right.
            if (found is { Status: 1 })
                await EnsureModifyRightAsync(model.UserIdAdd, AppActivity.CustomerOpeningBalanceOpening, "TblCustomerOpeningBalance", found.Value.Id, "customer opening balance");
            else
                await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.CustomerOpeningBalanceOpening, "customer opening balances");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                var result = new OpeningBalanceUpsertResult();
                var existing = await LoadByCustomerForUpdateAsync(cn, transaction, model.CustomerId);

                if (existing == null)
                {
                    await InsertRowAsync(cn, transaction, model);
                    await PostOpeningBalanceJournalAsync(cn, transaction, model);
                    await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, model.Id, "Created", $"Opening Balance {model.FullVchNo} imported for {model.Amount:N2}.", model.UserIdAdd);
                    result.Action = OpeningBalanceImportAction.Created;
                }
                else
                {
                    // This runs before the no-op check, so a row with allocated payments is
                    // reported as an error even when the imported values match.
                    await EnsureNoSettlementsAsync(cn, transaction, existing);
                    bool isActive = existing.Status == 1;

                    // Idempotence: same amount + branch + datetime + currency + rate → no-op.
                    if (isActive && existing.Amount == model.Amount
                        && existing.BranchId == model.BranchId
                        && existing.VchDateTime.Date == model.VchDateTime.Date   // ignore time component; date is what matters
                        && existing.CurrencyId == model.CurrencyId
                        && existing.ExchangeRate == model.ExchangeRate)
                    {
                        // Nothing has been written at this point. Rolling back releases the row
                        // lock, and the returned result keeps the stored values.
                        transaction.Rollback();
                        return new OpeningBalanceUpsertResult
                        {
                            Id = existing.Id, FullVchNo = existing.FullVchNo,
                            Action = OpeningBalanceImportAction.Unchanged, PreviousAmount = existing.Amount
                        };
                    }

                    model.Id = existing.Id;
                    model.VchTypeId = existing.VchTypeId;
                    model.VchNo = existing.VchNo;
                    model.FullVchNo = existing.FullVchNo;
                    if (string.IsNullOrWhiteSpace(model.Note)) model.Note = existing.Note;   // keep prior note if file left it blank

                    await OverwriteRowAsync(cn, transaction, model, model.UserIdAdd);
                    await PostOpeningBalanceJournalAsync(cn, transaction, model);

                    if (isActive)
                    {
                        await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, model.Id, "Modified", $"Opening Balance {model.FullVchNo} overwritten by import: {existing.Amount:N2} → {model.Amount:N2}.", model.UserIdAdd);
                        result.Action = OpeningBalanceImportAction.Overwritten;
                        result.PreviousAmount = existing.Amount;
                    }
                    else
                    {
                        // Cancelled row reused: overwrite back to active.
                        await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, model.Id, "Created", $"Cancelled Opening Balance {model.FullVchNo} re-created by import for {model.Amount:N2}.", model.UserIdAdd);
                        result.Action = OpeningBalanceImportAction.Created;
                    }
                }

                transaction.Commit();
                // The result is filled from the model after commit. The model holds the new Id on
                // the insert path and the reused Id on the overwrite paths.
                result.Id = model.Id;
                result.FullVchNo = model.FullVchNo;
                return result;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Cancels an Opening Balance (soft-delete). Refused if PaymentStatus is not OPEN.
        /// Status becomes 2 (Cancelled) and the journal is reversed.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.CustomerOpeningBalanceOpening, "customer opening balances");
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Only these four columns are read. Reading FullVchNo also serves as the existence
                // test below.
                SqlQuery = "SELECT `PaymentStatus`, `Status`, `FullVchNo`, `BranchId` FROM `TblCustomerOpeningBalance` WHERE `Id` = @Id FOR UPDATE;";
                var row = await cn.QuerySingleOrDefaultAsync<(int PaymentStatus, int Status, string? FullVchNo, int BranchId)>(SqlQuery, new { Id = id }, transaction);
                // When no row matches, QuerySingleOrDefaultAsync returns the default value tuple,
                // whose FullVchNo is null. A null FullVchNo here therefore means "not found".
                if (row.FullVchNo == null) throw new InvalidOperationException("Not found.");
                if (row.Status == 2) throw new InvalidOperationException("Already cancelled.");
                if (row.PaymentStatus != 1) throw new InvalidOperationException("This opening balance has already been settled and cannot be cancelled directly.");
                // EnsureNoSettlementsAsync reads only Id and FullVchNo, so a stub model carrying
                // those two is enough.
                await EnsureNoSettlementsAsync(cn, transaction, new CustomerOpeningBalanceMaster { Id = id, FullVchNo = row.FullVchNo });

                // The reversal is dated today, not the voucher date. It is posted before the
                // status update, but both share this transaction, so a failure in either undoes
                // both.
                await CancelJournalAsync(cn, transaction, RefTypeName, id, DateTime.Today, $"Reversal of {row.FullVchNo} - Cancelled");

                // The row is kept with Status 2. A later AddAsync or import for the same customer
                // reuses this row and its voucher number.
                SqlQuery = "UPDATE `TblCustomerOpeningBalance` SET `Status` = 2, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                int rows = await cn.ExecuteAsync(SqlQuery, new { Reason = reason, UserId = userId, Id = id }, transaction);
                await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, id, "Cancelled", "Cancelled. Reason: " + reason, userId);
                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<CustomerOpeningBalanceMaster?> GetByIdAsync(int id)
        {
            // AmountPaid sums TblCustomerPaymentDetail only and does not include PDC receipt
            // details. The currency LEFT JOIN keeps rows whose currency is missing, while the
            // branch and client INNER JOINs drop rows without them.
            SqlQuery = @"
SELECT ob.*, b.`Name` AS BranchName, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode,
       COALESCE((SELECT SUM(d.PayAmount) FROM TblCustomerPaymentDetail d INNER JOIN TblCustomerPaymentMaster pm ON pm.Id = d.PaymentId AND pm.Status <> 3 /* Cancelled */ WHERE d.OpeningBalanceId = ob.Id), 0) AS AmountPaid
FROM `TblCustomerOpeningBalance` ob
INNER JOIN `TblBranch` b ON ob.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON ob.`CustomerId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON ob.`CurrencyId` = cur.`Id`
WHERE ob.`Id` = @Id;";
            return await GetDataSingleAsync<CustomerOpeningBalanceMaster>(SqlQuery, new { Id = id });
        }
        public async Task<CustomerOpeningBalanceMaster?> GetByCustomerIdAsync(int customerId)
        {
            // Only an active row is returned, so a customer whose balance was cancelled yields
            // null.
            SqlQuery = @"
SELECT ob.*, b.`Name` AS BranchName, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode,
       COALESCE((SELECT SUM(d.PayAmount) FROM TblCustomerPaymentDetail d INNER JOIN TblCustomerPaymentMaster pm ON pm.Id = d.PaymentId AND pm.Status <> 3 /* Cancelled */ WHERE d.OpeningBalanceId = ob.Id), 0) AS AmountPaid
FROM `TblCustomerOpeningBalance` ob
INNER JOIN `TblBranch` b ON ob.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON ob.`CustomerId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON ob.`CurrencyId` = cur.`Id`
WHERE ob.`CustomerId` = @CustomerId AND ob.`Status` = 1;";
            return await GetDataSingleAsync<CustomerOpeningBalanceMaster>(SqlQuery, new { CustomerId = customerId });
        }
        public async Task<IEnumerable<CustomerOpeningBalanceMaster>> GetAllAsync()
        {
            // Cancelled rows are included here, newest voucher date first.
            SqlQuery = @"
SELECT ob.*, b.`Name` AS BranchName, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode,
       COALESCE((SELECT SUM(d.PayAmount) FROM TblCustomerPaymentDetail d INNER JOIN TblCustomerPaymentMaster pm ON pm.Id = d.PaymentId AND pm.Status <> 3 /* Cancelled */ WHERE d.OpeningBalanceId = ob.Id), 0) AS AmountPaid
FROM `TblCustomerOpeningBalance` ob
INNER JOIN `TblBranch` b ON ob.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON ob.`CustomerId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON ob.`CurrencyId` = cur.`Id`
ORDER BY ob.`VchDateTime` DESC;";
            return await GetDataListAsync<CustomerOpeningBalanceMaster>(SqlQuery);
        }
        #endregion Public CRUD
    }
}
