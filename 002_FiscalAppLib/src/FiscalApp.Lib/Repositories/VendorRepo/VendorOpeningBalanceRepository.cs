/*
 * Stores one opening balance per vendor in TblVendorOpeningBalance and keeps a matching two-line
 * journal posted for it. Each write method checks the caller's right, opens its own connection and
 * transaction, locks the row with FOR UPDATE, and refuses any change once a live payment or
 * post-dated cheque line points at the row. It then writes the row and its journal, logs the
 * activity and commits; any exception rolls everything back and is rethrown wrapped. Create,
 * import and update all go through InsertRowAsync or OverwriteRowAsync, then
 * PostOpeningBalanceJournalAsync, while cancel posts a reversal and leaves the original journal
 * alone. Every query goes through the inherited SqlQuery field, so each helper overwrites it
 * before running.
 */
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.VendorModels;

namespace FiscalApp.Lib.Repositories.VendorRepo;

/// <summary>
/// tenantContext is handed to TransactionRepoBase. DapperConnection, the rights checks, voucher
/// numbering and journal posting used below are inherited from that base.
/// </summary>
public class VendorOpeningBalanceRepository(ITenantContext tenantContext) : TransactionRepoBase(tenantContext), IVendorOpeningBalanceRepository
{
    /// <summary>TblRefType.Name for a vendor opening balance.</summary>
    private const string RefTypeName = "VendorOpeningBalance";
    /// <summary>
    /// Voucher type stamped only on rows created by InsertRowAsync. The overwrite paths copy the
    /// stored row's VchTypeId instead, so an existing row keeps whatever type it already has.
    /// </summary>
    private const int VchTypeIdVOB = 46;

    /// <summary>
    /// Called before any connection opens, so bad input fails without a transaction. Amount may be
    /// negative, which the journal posts as an advance, but never zero. The exchange rate must be
    /// strictly positive.
    /// </summary>
    private void Validate(VendorOpeningBalanceMaster model)
    {
        if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
        if (model.VendorId <= 0) throw new InvalidOperationException("Vendor is required.");
        if (model.Amount == 0) throw new InvalidOperationException("Amount cannot be zero.");
        if (model.CurrencyId <= 0) throw new InvalidOperationException("Currency is required.");
        if (model.ExchangeRate <= 0) throw new InvalidOperationException("Exchange rate must be greater than zero.");
    }

    public async Task<bool> AddAsync(VendorOpeningBalanceMaster model)
    {
        // The rights check and Validate both run outside the try block. A failure here throws
        // directly, with no transaction to roll back.
        await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.VendorOpeningBalance, "vendor opening balances");
        Validate(model);
        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            // If a balance already exists for this vendor — including a cancelled one — and it
            // is untouched (no payment references it), UPDATE the single existing row instead of
            // INSERTing a second one. The TblVendorOpeningBalance table is unique on `VendorId`,
            // so overwriting here is how the un-cancel path works too: cancel sets the row to
            // Cancelled, the user opens the screen, loads the cancelled row, and submits — this
            // flips it back to Active with the new figures. FOR UPDATE locks the row against a
            // concurrent double-submit.
            var existing = await LoadByVendorForUpdateAsync(cn, transaction, model.VendorId);

            // Only a row with Status 1 blocks a new entry. Status 1 is the raw value
            // OverwriteRowAsync writes when it marks a row Active. Any other status, such as a
            // cancelled row, falls through and is reused.
            if (existing != null && existing.Status == 1)
                throw new InvalidOperationException(
                    "An opening balance already exists for this vendor. Edit or cancel the existing one instead.");

            if (existing != null)
            {
                await EnsureNoSettlementsAsync(cn, transaction, existing);
                // The model takes the existing Id and voucher numbers. The single row per vendor
                // is then updated in place, and the journal, log and return value all refer to the
                // original voucher.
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

            // Must run after the insert or overwrite, because every journal line carries RefTrId =
            // model.Id, which is only known at that point.
            await PostOpeningBalanceJournalAsync(cn, transaction, model);

            await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, model.Id, "Created",
                $"Opening Balance {model.FullVchNo} recorded for {model.Amount:N2}.", model.UserIdAdd);

            transaction.Commit();
            // InsertRowAsync sets model.Id from LAST_INSERT_ID. The overwrite path reuses the
            // existing Id. Either way this is true once the commit succeeds.
            return model.Id > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            // The original message is kept and the caught exception becomes the inner exception.
            // Callers see the same text but a plain Exception type, including for the
            // InvalidOperationException validation errors.
            throw new Exception(ex.Message, ex);
        }
    }

    public async Task<bool> UpdateAsync(VendorOpeningBalanceMaster model)
    {
        await EnsureModifyRightAsync(model.UserIdModify, AppActivity.VendorOpeningBalance, "TblVendorOpeningBalance", model.Id, "vendor opening balance");
        Validate(model);
        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            // Lock the row + re-check Active + PaymentStatus (a concurrent settlement could
            // have flipped it) + no settlements in TblVendorPaymentDetail / TblPDCPaymentDetail.
            SqlQuery = "SELECT * FROM `TblVendorOpeningBalance` WHERE `Id` = @Id FOR UPDATE;";
            // A missing Id yields null, which becomes "Not found." inside the try, so the opened
            // transaction is rolled back.
            var existing = await cn.QuerySingleOrDefaultAsync<VendorOpeningBalanceMaster>(
                SqlQuery, new { Id = model.Id }, transaction)
                ?? throw new InvalidOperationException("Not found.");
            if (existing.Status == (int)VendorOpeningBalanceStatus.Cancelled)
                throw new InvalidOperationException("Cancelled opening balances cannot be edited.");
            // Checked on the freshly locked row, so a settlement committed after the caller loaded
            // the screen still blocks the edit.
            if (existing.PaymentStatus != PaymentStatus.Pending)
                throw new InvalidOperationException(
                    "This opening balance has already been partially or fully settled and cannot be edited. Cancel and recreate it instead.");
            await EnsureNoSettlementsAsync(cn, transaction, existing);

            // VendorId and the voucher fields come from the stored row, not the incoming model. An
            // edit therefore cannot move the balance to another vendor. OverwriteRowAsync does not
            // write these columns, yet the journal and log still need them.
            model.VendorId = existing.VendorId;
            model.VchTypeId = existing.VchTypeId;
            model.VchNo = existing.VchNo;
            model.FullVchNo = existing.FullVchNo;

            // Falls back to the creator's id when no modifier is supplied.
            var userId = model.UserIdModify ?? model.UserIdAdd;
            var rows = await OverwriteRowAsync(cn, transaction, model, userId);
            await PostOpeningBalanceJournalAsync(cn, transaction, model);

            await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, model.Id, "Modified",
                $"Opening Balance {model.FullVchNo} was modified.", userId);
            transaction.Commit();
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    public async Task<OpeningBalanceUpsertResult> UpsertFromImportAsync(VendorOpeningBalanceMaster model)
    {
        Validate(model);
        // Rounding happens before the skip comparison below. An incoming 250.00004 becomes
        // 250.0000 and equals a stored 250, so a re-import is not treated as a change.
        model.Amount = Math.Round(model.Amount, 4);
        model.ExchangeRate = Math.Round(model.ExchangeRate, 6);

        // Pre-emptive rights check under an existing row's Modify right only when one exists;
        // otherwise the Create right applies (import creating a new vendor + balance together).
        SqlQuery = "SELECT `Id`, `Status` FROM `TblVendorOpeningBalance` WHERE `VendorId` = @VendorId;";
        // This probe runs outside the transaction and only picks which right to check. The row is
        // read again under lock at LoadByVendorForUpdateAsync, and that second read decides what
        // happens.
        var probe = await GetDataSingleAsync<(int Id, int Status)?>(SqlQuery, new { VendorId = model.VendorId });
        // Matches only a non-null result whose Status is Active. A missing or cancelled row is
        // checked against the Create right instead.
        if (probe is { Status: (int)VendorOpeningBalanceStatus.Active })
            await EnsureModifyRightAsync(model.UserIdAdd, AppActivity.VendorOpeningBalance, "TblVendorOpeningBalance", probe.Value.Id, "vendor opening balance");
        else
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.VendorOpeningBalance, "vendor opening balances");

        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            var result = new OpeningBalanceUpsertResult();
            var existing = await LoadByVendorForUpdateAsync(cn, transaction, model.VendorId);

            if (existing == null)
            {
                await InsertRowAsync(cn, transaction, model);
                await PostOpeningBalanceJournalAsync(cn, transaction, model);
                await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, model.Id, "Created",
                    $"Opening Balance {model.FullVchNo} imported for {model.Amount:N2}.", model.UserIdAdd);
                result.Action = OpeningBalanceImportAction.Created;
            }
            else
            {
                // The settlement check runs before the idempotency check. A row with live payments
                // therefore throws even if the import figures match it.
                await EnsureNoSettlementsAsync(cn, transaction, existing);

                // Idempotency: an untouched Active row that already matches the source is skipped
                // (no write, no audit noise, no row-count inflation on a re-run). A cancelled row
                // always falls through to the overwrite (re-activate); so does any Active row whose
                // figures differ — the source of truth wins.
                var isActive = existing.Status == (int)VendorOpeningBalanceStatus.Active;
                // The date comparison ignores time of day. For example, an Active row holding 500
                // at branch 2, currency 1, rate 1, dated 1 March, against an import of the same
                // figures dated 1 March 14:00, is skipped.
                if (isActive && existing.Amount == model.Amount && existing.BranchId == model.BranchId
                    && existing.VchDateTime.Date == model.VchDateTime.Date
                    && existing.CurrencyId == model.CurrencyId && existing.ExchangeRate == model.ExchangeRate)
                {
                    // Rolling back here writes nothing and releases the row lock taken by
                    // LoadByVendorForUpdateAsync.
                    transaction.Rollback();
                    return new OpeningBalanceUpsertResult { Id = existing.Id, FullVchNo = existing.FullVchNo, Action = OpeningBalanceImportAction.Skipped, PreviousAmount = existing.Amount };
                }

                model.Id = existing.Id;
                model.VchTypeId = existing.VchTypeId;
                model.VchNo = existing.VchNo;
                model.FullVchNo = existing.FullVchNo;
                // A blank note in the import keeps the stored note instead of erasing it.
                if (string.IsNullOrWhiteSpace(model.Note)) model.Note = existing.Note;
                await OverwriteRowAsync(cn, transaction, model, model.UserIdAdd);
                await PostOpeningBalanceJournalAsync(cn, transaction, model);

                // An Active row reports Overwritten together with its old amount. A cancelled row
                // brought back to life reports Created, the same as a fresh insert.
                if (isActive)
                {
                    await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, model.Id, "Modified",
                        $"Opening Balance {model.FullVchNo} overwritten by import: {existing.Amount:N2} → {model.Amount:N2}.", model.UserIdAdd);
                    result.Action = OpeningBalanceImportAction.Overwritten;
                    result.PreviousAmount = existing.Amount;
                }
                else
                {
                    await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, model.Id, "Created",
                        $"Cancelled Opening Balance {model.FullVchNo} re-created by import for {model.Amount:N2}.", model.UserIdAdd);
                    result.Action = OpeningBalanceImportAction.Created;
                }
            }

            transaction.Commit();
            // Id and FullVchNo are filled in here for both the insert and overwrite paths. The
            // skip path returns its own result earlier.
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

    public async Task<bool> CancelAsync(int id, string reason, int userId)
    {
        await EnsureCancelRightAsync(userId, AppActivity.VendorOpeningBalance, "vendor opening balances");
        using var cn = DapperConnection();
        if (cn.State == System.Data.ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            SqlQuery = "SELECT `PaymentStatus`, `Status`, `FullVchNo`, `BranchId` FROM `TblVendorOpeningBalance` WHERE `Id` = @Id FOR UPDATE;";
            // With no matching row, the value tuple comes back as its default, so full is null.
            // The null check on the next line is what detects "Not found."
            var row = await cn.QuerySingleOrDefaultAsync<(int ps, int st, string? full, int br)>(SqlQuery, new { Id = id }, transaction);

            if (row.full == null) throw new InvalidOperationException("Not found.");
            if (row.st == (int)VendorOpeningBalanceStatus.Cancelled)
                throw new InvalidOperationException("Already cancelled.");
            if (row.ps != (int)PaymentStatus.Pending)
                throw new InvalidOperationException("This opening balance has already been settled and cannot be cancelled directly.");
            await EnsureNoSettlementsAsync(cn, transaction, new VendorOpeningBalanceMaster { Id = id, FullVchNo = row.full });

            // Mirror the invoice-cancel + customer-opening-balance-cancel pattern: the original
            // document (opening balance) is left completely untouched, an equal-and-opposite
            // reversal journal is posted (RefType='Reversal', RefTrId=<source id>) by the single
            // navigable reversal engine (CancelJournalAsync), and the source row's own Status flips
            // to Cancelled. Net posted balance: zero. Dated today — accounting practice: dating the
            // reversal back to the original date rewrites a period likely already closed.
            await CancelJournalAsync(cn, transaction, RefTypeName, id, DateTime.Today,
                $"Reversal of {row.full} - Cancelled");

            // Raw status 2 marks the row cancelled, and the reason is kept. OverwriteRowAsync
            // later resets Status to 1 and clears CancelReason when the vendor's balance is
            // re-entered.
            SqlQuery = "UPDATE `TblVendorOpeningBalance` SET `Status` = 2, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
            var rows = await cn.ExecuteAsync(SqlQuery, new { Reason = reason, UserId = userId, Id = id }, transaction);

            await ActivityLogHelper.LogAsync(cn, transaction, RefTypeName, id, "Cancelled",
                $"Cancelled. Reason: {reason}", userId);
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
    /// The AmountPaid sub-query sums every settlement line on a non-cancelled vendor payment voucher.
    /// </summary>
    public async Task<VendorOpeningBalanceMaster?> GetByIdAsync(int id)
    {
        // AmountPaid counts vendor payment lines only; PDC payment lines are not included. Branch
        // and client use INNER JOIN, so a row whose branch or vendor record is missing is not
        // returned.
        SqlQuery = @"
SELECT ob.*, b.`Name` AS BranchName, c.`ClientName` AS VendorName, c.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode,
       COALESCE((SELECT SUM(d.PayAmount) FROM TblVendorPaymentDetail d INNER JOIN TblVendorPaymentMaster pm ON pm.Id = d.PaymentId AND pm.Status <> 3 /* Cancelled */ WHERE d.OpeningBalanceId = ob.Id), 0) AS AmountPaid
FROM `TblVendorOpeningBalance` ob
INNER JOIN `TblBranch` b ON ob.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON ob.`VendorId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON ob.`CurrencyId` = cur.`Id`
WHERE ob.`Id` = @Id;";
        return await GetDataSingleAsync<VendorOpeningBalanceMaster>(SqlQuery, new { Id = id });
    }

    /// <summary>Returns null if the vendor has no Active opening balance.</summary>
    public async Task<VendorOpeningBalanceMaster?> GetByVendorIdAsync(int vendorId)
    {
        // Filtered to Status 1. Because the table holds one row per VendorId, at most one row can
        // match.
        SqlQuery = @"
SELECT ob.*, b.`Name` AS BranchName, c.`ClientName` AS VendorName, c.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode,
       COALESCE((SELECT SUM(d.PayAmount) FROM TblVendorPaymentDetail d INNER JOIN TblVendorPaymentMaster pm ON pm.Id = d.PaymentId AND pm.Status <> 3 /* Cancelled */ WHERE d.OpeningBalanceId = ob.Id), 0) AS AmountPaid
FROM `TblVendorOpeningBalance` ob
INNER JOIN `TblBranch` b ON ob.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON ob.`VendorId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON ob.`CurrencyId` = cur.`Id`
WHERE ob.`VendorId` = @VendorId AND ob.`Status` = 1;";
        return await GetDataSingleAsync<VendorOpeningBalanceMaster>(SqlQuery, new { VendorId = vendorId });
    }

    public async Task<IEnumerable<VendorOpeningBalanceMaster>> GetAllAsync()
    {
        // Currency uses LEFT JOIN, so a row with an unknown currency still appears with a null
        // CurrencyCode. Newest voucher date comes first.
        SqlQuery = @"
SELECT ob.*, b.`Name` AS BranchName, c.`ClientName` AS VendorName, c.`ClientCode` AS VendorCode, cur.`Code` AS CurrencyCode,
       COALESCE((SELECT SUM(d.PayAmount) FROM TblVendorPaymentDetail d INNER JOIN TblVendorPaymentMaster pm ON pm.Id = d.PaymentId AND pm.Status <> 3 /* Cancelled */ WHERE d.OpeningBalanceId = ob.Id), 0) AS AmountPaid
FROM `TblVendorOpeningBalance` ob
INNER JOIN `TblBranch` b ON ob.`BranchId` = b.`Id`
INNER JOIN `TblClient` c ON ob.`VendorId` = c.`Id`
LEFT JOIN `TblCurrency` cur ON ob.`CurrencyId` = cur.`Id`
ORDER BY ob.`VchDateTime` DESC;";
        return await GetDataListAsync<VendorOpeningBalanceMaster>(SqlQuery);
    }

    // ───── Private helpers ─────

    private async Task<VendorOpeningBalanceMaster?> LoadByVendorForUpdateAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, int vendorId)
    {
        // Must run inside the caller's transaction so the FOR UPDATE lock lasts until commit or
        // rollback. QuerySingleOrDefault throws if more than one row ever matches.
        SqlQuery = "SELECT * FROM `TblVendorOpeningBalance` WHERE `VendorId` = @VendorId FOR UPDATE;";
        return await cn.QuerySingleOrDefaultAsync<VendorOpeningBalanceMaster>(SqlQuery, new { VendorId = vendorId }, transaction);
    }

    private async Task EnsureNoSettlementsAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, VendorOpeningBalanceMaster existing)
    {
        // Adds two counts. The first is lines on vendor payments that are not cancelled. The
        // second is lines on PDC payments that are Pending or Cleared. Both are matched on
        // OpeningBalanceId.
        SqlQuery = @"
SELECT
    (SELECT COUNT(*) FROM `TblVendorPaymentDetail` d
     INNER JOIN `TblVendorPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` <> @Cancelled
     WHERE d.`OpeningBalanceId` = @Id)
  + (SELECT COUNT(*) FROM `TblPDCPaymentDetail` pd
     INNER JOIN `TblPDCPayment` p ON p.`Id` = pd.`PDCPaymentId` AND p.`Status` IN (@Pending, @Cleared)
     WHERE pd.`OpeningBalanceId` = @Id);";
        var count = await cn.ExecuteScalarAsync<int>(SqlQuery,
            new { Id = existing.Id, Cancelled = (int)PaymentStatus.Cancelled, Pending = (int)PDCPaymentStatus.Pending, Cleared = (int)PDCPaymentStatus.Cleared },
            transaction);
        // Any non-zero total blocks the change. For example, one live payment line plus one
        // pending cheque line gives 2 and the message "already has 2 payment(s)".
        if (count > 0)
            throw new InvalidOperationException($"Opening balance {existing.FullVchNo} already has {count} payment(s) against it and cannot be changed.");
    }

    private async Task InsertRowAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, VendorOpeningBalanceMaster model)
    {
        model.VchTypeId = VchTypeIdVOB;
        // Voucher numbering runs on the same connection and transaction. A rollback therefore also
        // discards the number taken here.
        var (nextNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblVendorOpeningBalance", "VchNo");
        model.VchNo = nextNo;
        model.FullVchNo = fullVchNo;
        // A new row always starts as Pending and Active, whatever the caller put in these fields.
        model.PaymentStatus = PaymentStatus.Pending;
        model.Status = (int)VendorOpeningBalanceStatus.Active;

        SqlQuery = @"
INSERT INTO `TblVendorOpeningBalance` (`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `VendorId`, `CurrencyId`, `ExchangeRate`, `Amount`, `PaymentStatus`, `Status`, `Note`, `UserIdAdd`)
VALUES (@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @VendorId, @CurrencyId, @ExchangeRate, @Amount, @PaymentStatus, @Status, @Note, @UserIdAdd);
SELECT LAST_INSERT_ID();";
        // LAST_INSERT_ID is read on the same connection in the same batch, so it returns this
        // insert's key. The key is written back to model.Id for the journal and log.
        model.Id = await cn.ExecuteScalarAsync<int>(
            SqlQuery,
            new
            {
                model.VchTypeId,
                model.VchNo,
                model.FullVchNo,
                model.VchDateTime,
                model.BranchId,
                model.VendorId,
                model.CurrencyId,
                model.ExchangeRate,
                model.Amount,
                PaymentStatus = (int)model.PaymentStatus,
                model.Status,
                model.Note,
                model.UserIdAdd
            },
            transaction);
    }

    private async Task<int> OverwriteRowAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, VendorOpeningBalanceMaster model, int userId)
    {
        // Any overwrite resets the row to Pending and Active. This is how a cancelled row is
        // re-activated.
        model.PaymentStatus = PaymentStatus.Pending;
        model.Status = (int)VendorOpeningBalanceStatus.Active;

        SqlQuery = @"
UPDATE `TblVendorOpeningBalance` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    `Amount` = @Amount, `Note` = @Note, `PaymentStatus` = @PaymentStatus, `Status` = 1, `CancelReason` = NULL, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
        var rows = await cn.ExecuteAsync(
            SqlQuery,
            new
            {
                model.VchDateTime,
                model.BranchId,
                model.CurrencyId,
                model.ExchangeRate,
                model.Amount,
                model.Note,
                PaymentStatus = (int)model.PaymentStatus,
                UserId = userId,
                model.Id
            },
            transaction);
        // The affected-row count from ExecuteAsync. UpdateAsync returns it as rows > 0.
        return rows;
    }

    private async Task PostOpeningBalanceJournalAsync(System.Data.IDbConnection cn, System.Data.IDbTransaction transaction, VendorOpeningBalanceMaster model)
    {
        // Reads the single preferences row with Id 1. QuerySingleAsync throws if that row is
        // absent. A present row with a null account throws the explicit messages below.
        SqlQuery = "SELECT `AccIdPayable`, `AccIdOpeningBalanceEquity` FROM `TblPreference` WHERE `Id` = 1;";
        var pref = await cn.QuerySingleAsync<(int? AccIdPayable, int? AccIdEquity)>(SqlQuery, null, transaction);
        if (pref.AccIdPayable is null) throw new InvalidOperationException("Default Accounts Payable account is not configured in Preferences.");
        if (pref.AccIdEquity is null) throw new InvalidOperationException("Opening Balance Equity account is not configured in Preferences.");
        var apAccId = pref.AccIdPayable.Value;
        var eqAccId = pref.AccIdEquity.Value;

        // The amount is converted to base currency before posting. For example, 1000 at rate
        // 3.6725 gives 3672.5000.
        var baseAmount = Math.Round(model.Amount * model.ExchangeRate, 4);
        // Zero cannot reach this point, because Validate rejects it. The >= only separates
        // positive from negative amounts.
        var positive = baseAmount >= 0;
        var absAmount = Math.Abs(baseAmount);
        var narration = positive
            ? $"Opening Balance {model.FullVchNo}"
            : $"Opening Balance (Advance) {model.FullVchNo}";

        // A positive balance debits equity and credits payables; for 3672.5 that is Dr equity
        // 3672.5, Cr AP 3672.5. A negative balance, for example -200 at rate 1, swaps the sides
        // and posts Dr AP 200, Cr equity 200.
        var entries = new List<JournalEntry>
        {
            new()
            {
                TranDate = model.VchDateTime,
                AccId = positive ? eqAccId : apAccId,
                DrAmount = absAmount, CrAmount = 0,
                RefType = RefTypeName, RefTrId = model.Id, Narration = narration,
                BranchId = model.BranchId, ClientId = model.VendorId
            },
            new()
            {
                TranDate = model.VchDateTime,
                AccId = positive ? apAccId : eqAccId,
                DrAmount = 0, CrAmount = absAmount,
                RefType = RefTypeName, RefTrId = model.Id, Narration = narration,
                BranchId = model.BranchId, ClientId = model.VendorId
            }
        };
        await PostJournalEntriesAsync1(cn, transaction, entries, false);
    }
}
