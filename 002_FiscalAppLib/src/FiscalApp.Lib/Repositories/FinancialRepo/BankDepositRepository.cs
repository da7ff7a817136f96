/*
 * Provides data access for bank deposits, which move customer payments and cash-sale receipts from
 * the Undeposited Funds account into a bank account. GetUndepositedPaymentsAsync supplies the
 * candidate lines, and AddAsync or UpdateAsync save a deposit and its lines inside one
 * transaction. When the deposit's status is Posted, the save also posts balancing journal entries.
 * Validate must run before SaveDetailsAndMaybePostAsync, because it loads the preferences that
 * posting reads from the shared _preferences field. CancelAsync reverses the journal and marks the
 * deposit cancelled, while DeleteAsync removes Draft deposits only.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    public class BankDepositRepository : TransactionRepoBase, IBankDepositRepository
    {
        /// <summary>
        /// Set by Validate and read later by SaveDetailsAndMaybePostAsync within the same AddAsync
        /// or UpdateAsync call, so the null-forgiving initial value relies on Validate always
        /// running first.
        /// </summary>
        private Preference _preferences = null!;

        public BankDepositRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// Checks run in order and the first failure throws InvalidOperationException. Details need
        /// at least one line with a positive Amount; lines with zero or negative amounts pass here
        /// and are skipped when details are saved.
        /// </summary>
        private async Task Validate(BankDepositMaster model)
        {
            _preferences = await GetPreferencesAsync();

            if (_preferences is null)
                throw new InvalidOperationException(
                    "Fiscal preferences are not configured!, Go to settings and configure first.");

            if (model.BranchId <= 0)
                throw new InvalidOperationException("Branch is required.");
            if (model.ToBankAccId <= 0)
                throw new InvalidOperationException("Destination bank account is required.");
            if (model.Details == null || !model.Details.Any(d => d.Amount > 0))
                throw new InvalidOperationException("Select at least one payment to deposit.");
            if (model.CashBackAmount < 0)
                throw new InvalidOperationException("Cash back amount cannot be negative.");
            if (model.CashBackAmount > 0 && (model.CashBackAccId == null || model.CashBackAccId <= 0))
                throw new InvalidOperationException("Select a cash back account.");
        }

        /// <summary>Customer payments and cash sales sitting in Undeposited Funds that are not yet
        /// part of a Draft/Posted deposit.</summary>
        public async Task<IEnumerable<CustomerPaymentMaster>> GetUndepositedPaymentsAsync(
            int? currencyId = null, int? excludeDepositId = null)
        {
            // 1) Customer payments received into Undeposited Funds.
            // Only the NET amount (AmountReceived - BankCharges of each payment) reached it.
            SqlQuery = @"
SELECT cp.`Id`, cp.`FullVchNo`, cp.`VchDateTime`,
       cp.`AmountReceived` - cp.`BankCharges` AS AmountReceived, -- only the net amount reached Undeposited Funds
       cp.`CurrencyId`, cp.`ExchangeRate`, cp.`CustomerId`, cp.`PayModeId`, cp.`RefNo`, cp.`RefDate`, cp.`DrawerBank`,
       c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, pm.`ModeName` AS PayModeName
FROM `TblCustomerPaymentMaster` cp
INNER JOIN `TblClient` c ON cp.`CustomerId` = c.`Id`
LEFT JOIN `TblPaymentMode` pm ON cp.`PayModeId` = pm.`Id`
INNER JOIN `TblPreference` p ON 1 = 1
WHERE cp.`DepositAccId` = p.`AccIdUndepositedFunds`
  AND cp.`Status` = @Confirmed
  AND cp.`Id` NOT IN (
      SELECT bdd.`CustomerPaymentId` FROM `TblBankDepositDetail` bdd
      INNER JOIN `TblBankDeposit` bd ON bdd.`DepositId` = bd.`Id`
      WHERE bd.`Status` IN (1, 2) /* Draft, Posted */ AND bdd.`CustomerPaymentId` IS NOT NULL
        AND (@ExcludeDepositId IS NULL OR bd.`Id` <> @ExcludeDepositId)
  )
  AND (@CurrencyId IS NULL OR cp.`CurrencyId` = @CurrencyId)
ORDER BY cp.`VchDateTime` ASC;";

            // Both queries take the same currency and exclusion filters, so the two result sets
            // are restricted the same way before they are merged.
            var payments = (await GetDataListAsync<CustomerPaymentMaster>(SqlQuery,
                new { Confirmed = (int)CustomerPaymentStatus.Confirmed,
                      CurrencyId = currencyId, ExcludeDepositId = excludeDepositId }))
                .ToList();

            // 2) Cash sales whose money was posted to Undeposited Funds and not yet deposited.
            SqlQuery = @"
SELECT m.`Id`, m.`Id` AS DepositInvoiceId, m.`FullVchNo`, m.`VchDateTime`, m.`TotalAmountWithTax` AS AmountReceived,
       m.`CurrencyId`, m.`ExchangeRate`, m.`CustomerId`, m.`PayModeId`, m.`RefNumber` AS RefNo,
       c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, COALESCE(pm.`ModeName`, 'Cash sale') AS PayModeName
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
LEFT JOIN `TblPaymentMode` pm ON m.`PayModeId` = pm.`Id`
INNER JOIN `TblPreference` p ON 1 = 1
WHERE m.`InvoiceMode` = @CashMode
  AND m.`MasAccId` = p.`AccIdUndepositedFunds`
  AND m.`Status` NOT IN (@Draft, @Cancelled, @Void)
  AND m.`TotalAmountWithTax` > 0
  AND m.`Id` NOT IN (
      SELECT bdd.`InvoiceId` FROM `TblBankDepositDetail` bdd
      INNER JOIN `TblBankDeposit` bd ON bdd.`DepositId` = bd.`Id`
      WHERE bd.`Status` IN (1, 2) /* Draft, Posted */ AND bdd.`InvoiceId` IS NOT NULL
        AND (@ExcludeDepositId IS NULL OR bd.`Id` <> @ExcludeDepositId)
  )
  AND (@CurrencyId IS NULL OR m.`CurrencyId` = @CurrencyId)
ORDER BY m.`VchDateTime` ASC;";

            // Cash-sale rows are mapped onto CustomerPaymentMaster. Id and DepositInvoiceId both
            // carry the invoice Id, so callers can tell invoice rows from payment rows. The full
            // TotalAmountWithTax is offered, with no bank-charge deduction.
            var invoices = await GetDataListAsync<CustomerPaymentMaster>(SqlQuery,
                new { CashMode = (int)InvoiceMode.Cash,
                      Draft = (int)InvoiceStatus.Draft, Cancelled = (int)InvoiceStatus.Cancelled,
                      Void = (int)InvoiceStatus.Void,
                      CurrencyId = currencyId, ExcludeDepositId = excludeDepositId });

            // Merges both sources into one list ordered oldest first. Passing excludeDepositId
            // while editing a draft puts that draft's own lines back in the list. For example,
            // excludeDepositId = 7 ignores deposit 7 in both NOT IN subqueries.
            return payments.Concat(invoices).OrderBy(r => r.VchDateTime).ToList();
        }

        /// <summary>
        /// Checks rights, validates, then inside one transaction assigns the voucher number,
        /// computes totals, inserts the master, saves the lines (posting when the status is
        /// Posted), logs the action and commits. Any failure rolls back the whole transaction.
        /// </summary>
        public async Task<bool> AddAsync(BankDepositMaster model)
        {
            // Runs before Validate, so a user without create rights is rejected before preferences
            // are loaded.
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.BankDepositManagement, "bank deposits");
            await Validate(model);

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The number is assigned on the same connection and transaction, so a rollback
                // also discards the assignment's database work.
                var (newVchNo, newFullVchNo) = await AssignVoucherNoAsync(cn, transaction,
                    model.VchTypeId, "TblBankDeposit", "VchNo");
                model.VchNo = newVchNo;
                model.FullVchNo = newFullVchNo;

                // Totals come from the lines and overwrite any values the caller sent. For
                // example, lines of 500 and 300 with cash back 100 give TotalAmount 800 and
                // NetDepositedAmount 700.
                model.TotalAmount = model.Details.Sum(d => d.Amount);
                model.NetDepositedAmount = model.TotalAmount - model.CashBackAmount;

                SqlQuery = @"
INSERT INTO `TblBankDeposit` (`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `ToBankAccId`, `TotalAmount`, `CashBackAccId`, `CashBackAmount`, `NetDepositedAmount`, `Status`, `Note`, `UserIdAdd`)
VALUES (@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @ToBankAccId, @TotalAmount, @CashBackAccId, @CashBackAmount, @NetDepositedAmount, @Status, @Note, @UserIdAdd);
SELECT LAST_INSERT_ID();";

                // The INSERT and LAST_INSERT_ID run as one batch on this connection, so the scalar
                // returned is the new deposit's Id.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.VchTypeId, model.VchNo, model.FullVchNo, model.VchDateTime,
                    model.BranchId, model.ToBankAccId, model.TotalAmount,
                    model.CashBackAccId, model.CashBackAmount, model.NetDepositedAmount,
                    Status = (int)model.Status, model.Note, model.UserIdAdd
                }, transaction);
                // The Id is needed next, because each detail's DepositId and each journal entry's
                // RefTrId are taken from model.Id.
                model.Id = newId;

                await SaveDetailsAndMaybePostAsync(cn, transaction, model);

                // The log action follows the saved status: Draft logs DraftCreated, and any other
                // status logs Posted.
                await ActivityLogHelper.LogAsync(cn, transaction, "BankDeposit", newId,
                    model.Status == BankDepositStatus.Draft ? "DraftCreated" : "Posted",
                    $"Bank Deposit {model.FullVchNo} saved as {model.Status}.", model.UserIdAdd);

                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                // Rollback happens before rethrowing. The new exception keeps the original message
                // and wraps the original as its inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Only a deposit still stored as Draft can be changed. Its lines are replaced wholesale,
        /// and saving with status Posted posts the journal in the same transaction.
        /// </summary>
        public async Task<bool> UpdateAsync(BankDepositMaster model)
        {
            // The modify-rights check receives the table name and row Id as well as the activity.
            await EnsureModifyRightAsync(model.UserIdModify, AppActivity.BankDepositManagement,
                "TblBankDeposit", model.Id, "bank deposit", true);
            await Validate(model);

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The status is read inside the transaction, so the Draft check and the writes
                // that follow belong to the same unit of work.
                SqlQuery = "SELECT `Status` FROM `TblBankDeposit` WHERE `Id` = @Id;";
                var existing = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { model.Id }, transaction);
                if (existing is null) throw new InvalidOperationException("Not found.");
                // The stored status is checked, not the incoming one, so a Draft can be promoted
                // to Posted, but a Posted or Cancelled deposit can never be edited here.
                if (existing != (int)BankDepositStatus.Draft)
                    throw new InvalidOperationException("Only Draft deposits can be edited.");

                // Totals are recomputed from the incoming lines with the same rule as AddAsync.
                // The voucher number is not reassigned, and FullVchNo is only read from the model
                // for the log text.
                model.TotalAmount = model.Details.Sum(d => d.Amount);
                model.NetDepositedAmount = model.TotalAmount - model.CashBackAmount;

                SqlQuery = @"
UPDATE `TblBankDeposit` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `ToBankAccId` = @ToBankAccId, `TotalAmount` = @TotalAmount,
    `CashBackAccId` = @CashBackAccId, `CashBackAmount` = @CashBackAmount, `NetDepositedAmount` = @NetDepositedAmount,
    `Status` = @Status, `Note` = @Note, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, new
                {
                    model.VchDateTime, model.BranchId, model.ToBankAccId, model.TotalAmount,
                    model.CashBackAccId, model.CashBackAmount, model.NetDepositedAmount,
                    Status = (int)model.Status, model.Note, model.UserIdModify, model.Id
                }, transaction);

                // The old lines are deleted and the current ones reinserted, which renumbers
                // LineNo from 1 and drops lines removed by the user.
                SqlQuery = "DELETE FROM `TblBankDepositDetail` WHERE `DepositId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { model.Id }, transaction);

                await SaveDetailsAndMaybePostAsync(cn, transaction, model);

                // Saving with a non-Draft status promotes the draft; otherwise log the draft edit.
                if (model.Status != BankDepositStatus.Draft)
                    await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "BankDeposit", model.Id,
                        "Bank Deposit " + model.FullVchNo, model.UserIdModify ?? model.UserIdAdd);
                else
                    await ActivityLogHelper.LogAsync(cn, transaction, "BankDeposit", model.Id,
                        "DraftModified",
                        $"Bank Deposit {model.FullVchNo} — status now {model.Status}.", model.UserIdModify ?? model.UserIdAdd);

                transaction.Commit();
                // Success reflects the master UPDATE's affected-row count only.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Inserts the deposit's positive-amount lines. It stops there unless the status is Posted.
        /// For Posted, it applies further checks and posts a three-way journal: a credit to
        /// Undeposited Funds, a debit to the bank and an optional debit for cash back.
        /// </summary>
        private async Task SaveDetailsAndMaybePostAsync(IDbConnection cn, IDbTransaction transaction, BankDepositMaster model)
        {
            // LineNo counts only the lines actually inserted. Input amounts of 100, 0 and 50
            // produce LineNo values 1 and 2.
            var lineNo = 1;
            foreach (var detail in model.Details.Where(d => d.Amount > 0))
            {
                detail.DepositId = model.Id;
                detail.LineNo = lineNo++;

                // A null InvoiceId fails the pattern, so any line without a positive InvoiceId is
                // stored as a Payment line. The unused reference is cleared, so each row carries
                // only one source Id.
                if (detail.InvoiceId is > 0)
                {
                    detail.SourceType = BankDepositSourceType.Invoice;
                    detail.CustomerPaymentId = null;
                }
                else
                {
                    detail.SourceType = BankDepositSourceType.Payment;
                    detail.InvoiceId = null;
                }

                SqlQuery = "INSERT INTO `TblBankDepositDetail` (`DepositId`, `LineNo`, `SourceType`, `CustomerPaymentId`, `InvoiceId`, `Amount`) VALUES (@DepositId, @LineNo, @SourceType, @CustomerPaymentId, @InvoiceId, @Amount);";
                await cn.ExecuteAsync(SqlQuery, new
                {
                    detail.DepositId, detail.LineNo, SourceType = (int)detail.SourceType, detail.CustomerPaymentId,
                    detail.InvoiceId, detail.Amount
                }, transaction);
            }

            // Draft and other non-Posted saves stop after the lines are stored, so no journal
            // entries exist for them.
            if (model.Status != BankDepositStatus.Posted) return;

            // This check applies only when posting. A draft may temporarily hold cash back larger
            // than the total, because NetDepositedAmount can be negative until posting.
            if (model.CashBackAmount > model.TotalAmount)
                throw new InvalidOperationException("Cash back cannot exceed the total amount being deposited.");

            if (model.CashBackAmount > 0 && (model.CashBackAccId == null || model.CashBackAccId <= 0))
                throw new InvalidOperationException("Select a cash back account.");

            // _preferences comes from the Validate call that preceded this method.
            if (_preferences is null)
                throw new Exception("Failed to fetch Preference!");

            if (_preferences.AccIdUndepositedFunds is null)
                throw new InvalidOperationException("Undeposited Funds account is not configured in Preferences.");
            var undepositedFundsAccId = _preferences.AccIdUndepositedFunds.Value;

            // 1) Credit Undeposited Funds for the full amount being cleared
            var entries = new List<JournalEntry>
            {
                new JournalEntry
                {
                    // The credit covers the full TotalAmount, while the two debits below add up to
                    // NetDepositedAmount plus CashBackAmount. Those equal TotalAmount by
                    // construction, so the entries balance. For example, a total of 800 with cash
                    // back 100 credits Undeposited Funds 800, debits the bank 700 and debits the
                    // cash back account 100.
                    TranDate = model.VchDateTime, AccId = undepositedFundsAccId,
                    DrAmount = 0, CrAmount = model.TotalAmount,
                    RefType = "BankDeposit", RefTrId = model.Id,
                    Narration = "Bank Deposit " + model.FullVchNo,
                    BranchId = model.BranchId
                }
            };

            // 2) Debit the target bank with the net amount actually deposited
            if (model.NetDepositedAmount > 0)
                entries.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime, AccId = model.ToBankAccId,
                    DrAmount = model.NetDepositedAmount, CrAmount = 0,
                    RefType = "BankDeposit", RefTrId = model.Id,
                    Narration = "Bank Deposit " + model.FullVchNo,
                    BranchId = model.BranchId
                });

            // 3) Cash back — debit the cash back account
            if (model.CashBackAmount > 0)
                entries.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime, AccId = model.CashBackAccId!.Value,
                    DrAmount = model.CashBackAmount, CrAmount = 0,
                    RefType = "BankDeposit", RefTrId = model.Id,
                    Narration = "Bank Deposit " + model.FullVchNo + " - Cash Back",
                    BranchId = model.BranchId
                });

            // The entries post on the caller's connection and transaction, so a posting failure
            // rolls back the lines and the master as well.
            await PostJournalEntriesAsync1(cn, transaction, entries, false);
        }

        /// <summary>
        /// A deposit in any status except Cancelled can be cancelled here. The journal reversal and
        /// the status change happen in one transaction.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.BankDepositManagement, "bank deposits");
            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT `Status`, `FullVchNo`, `BranchId` FROM `TblBankDeposit` WHERE `Id` = @Id;";
                // When no row exists, QuerySingleOrDefaultAsync yields a default tuple whose
                // FullVchNo is null. The null check on the next line relies on that to detect a
                // missing deposit.
                var existing = await cn.QuerySingleOrDefaultAsync<(int Status, string? FullVchNo, int BranchId)>(
                    SqlQuery, new { Id = id }, transaction);
                if (existing.FullVchNo is null) throw new InvalidOperationException("Not found.");
                if (existing.Status == (int)BankDepositStatus.Cancelled)
                    throw new InvalidOperationException("Already cancelled.");

                // The reversal is dated with the server's current date, not the deposit date, and
                // is called whatever the prior status was. A Draft therefore reaches this call
                // even though no journal was posted for it.
                await CancelJournalAsync(cn, transaction, "BankDeposit", id, DateTime.Today,
                    "Reversal of " + existing.FullVchNo + " - Cancelled");

                SqlQuery = "UPDATE `TblBankDeposit` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)BankDepositStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, "BankDeposit", id, "Cancelled",
                    $"Cancelled. Reason: {reason}", userId);

                transaction.Commit();
                // Success reflects the status UPDATE's affected-row count.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// The branch is an INNER JOIN, so a deposit whose branch row is missing returns null, just
        /// as a missing Id does.
        /// </summary>
        public async Task<BankDepositMaster?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT bd.*, b.`Name` AS BranchName, a.`AccName` AS ToBankAccName, cba.`AccName` AS CashBackAccName
FROM `TblBankDeposit` bd
INNER JOIN `TblBranch` b ON bd.`BranchId` = b.`Id`
LEFT JOIN `TblAccount` a ON bd.`ToBankAccId` = a.`Id`
LEFT JOIN `TblAccount` cba ON bd.`CashBackAccId` = cba.`Id`
WHERE bd.`Id` = @Id;";
            var master = await GetDataSingleAsync<BankDepositMaster>(SqlQuery, new { Id = id });
            if (master == null) return null;

            // Each line joins both source tables. The customer name comes from the payment's
            // client when the line has one, and otherwise from the invoice's client.
            SqlQuery = @"
SELECT bdd.*, cp.`FullVchNo` AS CustomerPaymentFullVchNo, im.`FullVchNo` AS InvoiceFullVchNo,
       COALESCE(c.`ClientName`, ic.`ClientName`) AS CustomerName
FROM `TblBankDepositDetail` bdd
LEFT JOIN `TblCustomerPaymentMaster` cp ON bdd.`CustomerPaymentId` = cp.`Id`
LEFT JOIN `TblClient` c ON cp.`CustomerId` = c.`Id`
LEFT JOIN `TblInvoiceMaster` im ON bdd.`InvoiceId` = im.`Id`
LEFT JOIN `TblClient` ic ON im.`CustomerId` = ic.`Id`
WHERE bdd.`DepositId` = @Id ORDER BY bdd.`LineNo` ASC;";
            // Lines come back in LineNo order, which matches the order they were saved in.
            master.Details = (await GetDataListAsync<BankDepositDetail>(SqlQuery, new { Id = id })).ToList();
            return master;
        }

        /// <summary>
        /// Returns every deposit of every branch and status, newest first, without loading any
        /// lines.
        /// </summary>
        public async Task<IEnumerable<BankDepositMaster>> GetAllAsync()
        {
            SqlQuery = @"
SELECT bd.*, b.`Name` AS BranchName, a.`AccName` AS ToBankAccName, cba.`AccName` AS CashBackAccName
FROM `TblBankDeposit` bd
INNER JOIN `TblBranch` b ON bd.`BranchId` = b.`Id`
LEFT JOIN `TblAccount` a ON bd.`ToBankAccId` = a.`Id`
LEFT JOIN `TblAccount` cba ON bd.`CashBackAccId` = cba.`Id`
ORDER BY bd.`VchDateTime` DESC;";
            return await GetDataListAsync<BankDepositMaster>(SqlQuery);
        }

        /// <summary>
        /// Only Draft deposits can be deleted. Lines are removed before the master, and each
        /// statement runs through the base ExecuteAsync helper rather than a transaction opened
        /// here.
        /// </summary>
        public async Task<bool> DeleteAsync(int id, int userId)
        {
            await EnsureDeleteRightAsync(userId, AppActivity.BankDepositManagement, "bank deposits");
            SqlQuery = "SELECT `Status` FROM `TblBankDeposit` WHERE `Id` = @Id;";
            var existing = await GetDataSingleAsync<int?>(SqlQuery, new { Id = id });
            if (existing is null) throw new InvalidOperationException("Not found.");
            if (existing != (int)BankDepositStatus.Draft)
                throw new InvalidOperationException("Only Draft deposits can be deleted.");

            SqlQuery = "DELETE FROM `TblBankDepositDetail` WHERE `DepositId` = @Id;";
            await ExecuteAsync(SqlQuery, new { Id = id });

            SqlQuery = "DELETE FROM `TblBankDeposit` WHERE `Id` = @Id;";
            return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
        }

        // --- List-view contract ---

        public async Task<IEnumerable<BankDepositMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // An explicit branch filter is narrowed to the branches the user can access. For
            // example, a request for branches 1 and 5 with access to 1 and 2 gives just 1. With no
            // filter, all accessible branches are used.
            var branches = (filter.BranchIds != null && filter.BranchIds.Any())
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;

            // An empty branch list returns nothing before querying, so the IN clause is never sent
            // an empty list.
            if (!branches.Any())
                return Enumerable.Empty<BankDepositMaster>();

            // Dapper expands IN @BranchIds into one parameter per list item. Each null filter
            // value disables its condition, and the search matches the voucher number or the
            // destination account name.
            SqlQuery = @"
SELECT bd.*, b.`Name` AS BranchName, a.`AccName` AS ToBankAccName, cba.`AccName` AS CashBackAccName
FROM `TblBankDeposit` bd
INNER JOIN `TblBranch` b ON bd.`BranchId` = b.`Id`
LEFT JOIN `TblAccount` a ON bd.`ToBankAccId` = a.`Id`
LEFT JOIN `TblAccount` cba ON bd.`CashBackAccId` = cba.`Id`
WHERE bd.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR bd.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR bd.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR bd.`Status` = @Status)
  AND (@SearchText IS NULL OR bd.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR a.`AccName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY bd.`VchNo` DESC";

            // LIMIT is appended only when a limit is set, so an unset Limit returns all matching
            // rows ordered by VchNo descending.
            if (filter.Limit.HasValue)
                SqlQuery += " LIMIT @Limit;";
            else
                SqlQuery += ";";

            // The anonymous object supplies every parameter the SQL names, and Limit is passed
            // even when the LIMIT clause is left out.
            return await GetDataListAsync<BankDepositMaster>(SqlQuery, new
            {
                BranchIds = branches, filter.FromDate, filter.ToDate, filter.Status,
                filter.SearchText, filter.Limit
            });
        }
    }
}
