/*
 * Runs a bank reconciliation through its life: StartOrResumeAsync opens a draft, or returns the
 * open one, for a bank account. ToggleLineAsync and SaveDraftAsync edit the draft, and
 * CompleteAsync closes it once the statement ending balance equals the cleared balance. Every
 * write that ToggleLineAsync and CompleteAsync make shares one connection and transaction and
 * rolls back on any error. Each method reassigns the inherited SqlQuery member just before using
 * it. Completing stamps the cleared journal entries with the reconciliation Id, which GetByIdAsync
 * uses to keep those entries out of other reconciliations' candidate lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Lib.Helpers;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    /// <summary>
    /// Persists reconciliation headers in TblBankReconciliation and ticked journal lines in
    /// TblBankReconciliationLine, reading journal amounts from TblJournalEntry.
    /// </summary>
    public class BankReconciliationRepository : TransactionRepoBase, IBankReconciliationRepository
    {
        public BankReconciliationRepository(ITenantContext tenantContext) : base(tenantContext) { }

        // ============================================================
        // StartOrResumeAsync
        // ============================================================
        public async Task<BankReconciliationMaster> StartOrResumeAsync(int bankAccId, int branchId, DateTime statementDate, decimal statementEndingBalance, int userId)
        {
            // Auto-resume: if a Draft exists for this bank account, return it.
            SqlQuery = @"SELECT `Id` FROM `TblBankReconciliation` WHERE `BankAccId` = @BankAccId AND `Status` = 1;";
            // This lookup runs before the create-right check and outside any transaction. A
            // resumed draft keeps its stored statement date and ending balance, and the arguments
            // passed in are ignored.
            var existingId = await GetDataSingleAsync<int?>(SqlQuery, new { BankAccId = bankAccId });
            if (existingId.HasValue)
            {
                // If GetByIdAsync finds nothing, for example because the branch join fails,
                // execution falls through and a new reconciliation is created.
                var existing = await GetByIdAsync(existingId.Value);
                if (existing != null) return existing;
            }

            await EnsureCreateRightAsync(userId, AppActivity.BankReconciliation, "bank reconciliations");

            using (IDbConnection cn = DapperConnection())
            {
                if (cn.State == ConnectionState.Closed) cn.Open();
                using var transaction = cn.BeginTransaction();
                try
                {
                    // The voucher number is assigned on the same connection and transaction as the
                    // insert below.
                    var (nextVchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, (byte)VoucherType.BankReconciliation, "TblBankReconciliation", "VchNo");

                    // Beginning balance: last completed reconciliation's ending balance, else 0
                    SqlQuery = @"SELECT `StatementEndingBalance` FROM `TblBankReconciliation` WHERE `BankAccId` = @BankAccId AND `Status` = 2 ORDER BY `StatementDate` DESC LIMIT 1;";
                    var priorBalance = await cn.ExecuteScalarAsync<decimal?>(SqlQuery, new { BankAccId = bankAccId }, transaction);
                    // With no earlier status-2 row, the beginning balance is 0. Otherwise it
                    // carries over the statement ending balance of the status-2 row with the
                    // latest StatementDate.
                    decimal beginningBalance = priorBalance.GetValueOrDefault();

                    SqlQuery = @"
INSERT INTO `TblBankReconciliation` (`VchTypeId`, `VchNo`, `FullVchNo`, `BranchId`, `BankAccId`, `StatementDate`, `BeginningBalance`, `StatementEndingBalance`, `ClearedBalance`, `Status`, `UserIdAdd`)
VALUES (@VchTypeId, @VchNo, @FullVchNo, @BranchId, @BankAccId, @StatementDate, @BeginningBalance, @StatementEndingBalance, 0, 1, @UserId);
SELECT LAST_INSERT_ID();";
                    // ClearedBalance starts at 0 and status at 1. RecalculateClearedBalanceAsync
                    // resets ClearedBalance to BeginningBalance plus the cleared lines on the
                    // first toggle.
                    var id = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                    {
                        VchTypeId = (int)VoucherType.BankReconciliation,
                        VchNo = nextVchNo,
                        FullVchNo = fullVchNo,
                        BranchId = branchId,
                        BankAccId = bankAccId,
                        StatementDate = statementDate,
                        BeginningBalance = beginningBalance,
                        StatementEndingBalance = statementEndingBalance,
                        UserId = userId
                    }, transaction);

                    transaction.Commit();
                    // The new row is reloaded after commit so the caller gets the joined branch
                    // and account names and the candidate lines.
                    return await GetByIdAsync(id);
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    // Callers receive a plain Exception that carries the original error as
                    // InnerException, so they cannot catch InvalidOperationException by type.
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        // ============================================================
        // ToggleLineAsync — ticks/unticks one journal line; recomputes cleared balance
        // ============================================================
        public async Task<bool> ToggleLineAsync(int reconciliationId, long journalEntryId, bool isCleared, int userId)
        {
            await EnsureModifyRightAsync(userId, AppActivity.BankReconciliation, "TblBankReconciliation", reconciliationId, "bank reconciliation");

            using (IDbConnection cn = DapperConnection())
            {
                if (cn.State == ConnectionState.Closed) cn.Open();
                using var transaction = cn.BeginTransaction();
                try
                {
                    SqlQuery = @"SELECT `Status` FROM `TblBankReconciliation` WHERE `Id` = @Id;";
                    // A missing reconciliation yields null, which fails the Draft comparison and
                    // throws like any non-draft status.
                    var status = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = reconciliationId }, transaction);
                    if (status != (int)ReconciliationStatus.Draft)
                        throw new InvalidOperationException("Only Draft reconciliations can be modified.");

                    // If the insert hits a unique-key conflict, only IsCleared is overwritten.
                    // Unticking therefore keeps the line row with IsCleared 0 rather than deleting
                    // it.
                    SqlQuery = @"
INSERT INTO `TblBankReconciliationLine` (`ReconciliationId`, `JournalEntryId`, `IsCleared`)
VALUES (@ReconciliationId, @JournalEntryId, @IsCleared)
ON DUPLICATE KEY UPDATE `IsCleared` = @IsCleared;";
                    await cn.ExecuteAsync(SqlQuery, new { ReconciliationId = reconciliationId, JournalEntryId = journalEntryId, IsCleared = isCleared }, transaction);

                    // The cleared balance is recomputed in full, not adjusted incrementally, so
                    // repeated or out-of-order toggles cannot drift it.
                    await RecalculateClearedBalanceAsync(cn, transaction, reconciliationId);

                    transaction.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        // ============================================================
        // SaveDraftAsync — edits ending balance / note on a Draft
        // ============================================================
        public async Task<bool> SaveDraftAsync(int reconciliationId, decimal statementEndingBalance, string note, int userId)
        {
            await EnsureModifyRightAsync(userId, AppActivity.BankReconciliation, "TblBankReconciliation", reconciliationId, "bank reconciliation");

            // Unlike ToggleLineAsync, the status check and update here are separate calls through
            // the base helpers, not one transaction.
            SqlQuery = @"SELECT `Status` FROM `TblBankReconciliation` WHERE `Id` = @Id;";
            var status = await GetDataSingleAsync<int?>(SqlQuery, new { Id = reconciliationId });
            if (status != (int)ReconciliationStatus.Draft)
                throw new InvalidOperationException("Only Draft reconciliations can be edited.");

            // ClearedBalance is not recalculated because it does not depend on the ending balance.
            // Only the difference checked by CompleteAsync changes.
            SqlQuery = @"UPDATE `TblBankReconciliation` SET `StatementEndingBalance` = @StatementEndingBalance, `Note` = @Note WHERE `Id` = @Id;";
            var rows = await ExecuteAsync(SqlQuery, new { StatementEndingBalance = statementEndingBalance, Note = note, Id = reconciliationId });
            return rows > 0;
        }

        // ============================================================
        // CompleteAsync — requires Difference = 0; stamps ticked lines' ReconciliationId
        // ============================================================
        public async Task<bool> CompleteAsync(int reconciliationId, int userId)
        {
            await EnsureModifyRightAsync(userId, AppActivity.BankReconciliation, "TblBankReconciliation", reconciliationId, "bank reconciliation");

            using (IDbConnection cn = DapperConnection())
            {
                if (cn.State == ConnectionState.Closed) cn.Open();
                using var transaction = cn.BeginTransaction();
                try
                {
                    SqlQuery = @"SELECT `Status`, `StatementEndingBalance`, `ClearedBalance` FROM `TblBankReconciliation` WHERE `Id` = @Id;";
                    var existing = await cn.QuerySingleOrDefaultAsync<(int Status, decimal StatementEndingBalance, decimal ClearedBalance)>(SqlQuery, new { Id = reconciliationId }, transaction);

                    if (existing.Status != (int)ReconciliationStatus.Draft)
                        throw new InvalidOperationException("Only Draft reconciliations can be completed.");

                    // The difference is rounded to four decimals before the zero test. Ending 1200
                    // against cleared 1150.50 gives 49.5 and blocks completion. A residue of
                    // 0.00004 rounds to 0 and passes.
                    decimal difference = Math.Round(existing.StatementEndingBalance - existing.ClearedBalance, 4);
                    if (difference != 0m)
                        throw new InvalidOperationException("The reconciliation is not balanced. Difference must be zero before completing.");

                    // Stamping ReconciliationId on each cleared journal entry removes it from
                    // later reconciliations' candidate lists, because GetByIdAsync only accepts
                    // entries whose ReconciliationId is null or its own Id.
                    SqlQuery = @"
UPDATE `TblJournalEntry` je
INNER JOIN `TblBankReconciliationLine` l ON je.`Id` = l.`JournalEntryId`
SET je.`ReconciliationId` = @ReconciliationId
WHERE l.`ReconciliationId` = @ReconciliationId AND l.`IsCleared` = 1;";
                    await cn.ExecuteAsync(SqlQuery, new { ReconciliationId = reconciliationId }, transaction);

                    // Status 2 is the value StartOrResumeAsync reads when picking the prior
                    // reconciliation's ending balance as the next beginning balance.
                    SqlQuery = @"UPDATE `TblBankReconciliation` SET `Status` = 2, `CompletedAt` = UTC_TIMESTAMP(), `UserIdModify` = @UserId WHERE `Id` = @Id;";
                    var rows = await cn.ExecuteAsync(SqlQuery, new { UserId = userId, Id = reconciliationId }, transaction);

                    // The log entry is written inside the transaction, so a rollback also discards
                    // it.
                    await ActivityLogHelper.LogAsync(cn, transaction, "BankReconciliation", reconciliationId, "Completed",
                        $"Reconciliation completed, statement balance {existing.StatementEndingBalance:N2}.", userId);

                    transaction.Commit();
                    return rows > 0;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        // ============================================================
        // RecalculateClearedBalanceAsync — BeginningBalance + sum(Dr - Cr) of cleared lines
        // ============================================================
        private async Task RecalculateClearedBalanceAsync(IDbConnection cn, IDbTransaction transaction, int reconciliationId)
        {
            // The LEFT JOINs keep one row even when no lines exist, and COALESCE turns the empty
            // sum into 0. Unticked lines add 0 through the CASE.
            SqlQuery = @"
SELECT r.`BeginningBalance`,
       COALESCE(SUM(CASE WHEN l.`IsCleared` = 1 THEN je.`DrAmount` - je.`CrAmount` ELSE 0 END), 0) AS NetCleared
FROM `TblBankReconciliation` r
LEFT JOIN `TblBankReconciliationLine` l ON l.`ReconciliationId` = r.`Id`
LEFT JOIN `TblJournalEntry` je ON je.`Id` = l.`JournalEntryId`
WHERE r.`Id` = @Id
GROUP BY r.`Id`, r.`BeginningBalance`;";
            // For example, a beginning balance of 1000 with cleared lines Dr 500 and Cr 200 gives
            // 1000 + 300 = 1300. QuerySingleAsync throws if the reconciliation Id has no row.
            var (beginningBalance, netCleared) = await cn.QuerySingleAsync<(decimal BeginningBalance, decimal NetCleared)>(SqlQuery, new { Id = reconciliationId }, transaction);
            decimal clearedBalance = beginningBalance + netCleared;

            SqlQuery = @"UPDATE `TblBankReconciliation` SET `ClearedBalance` = @ClearedBalance WHERE `Id` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { ClearedBalance = clearedBalance, Id = reconciliationId }, transaction);
        }

        // ============================================================
        // GetByIdAsync — header + candidate journal lines (unreconciled OR already ticked in this reconciliation)
        // ============================================================
        public async Task<BankReconciliationMaster> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT r.*, b.`Name` AS BranchName, a.`AccName` AS BankAccName
FROM `TblBankReconciliation` r
INNER JOIN `TblBranch` b ON r.`BranchId` = b.`Id`
LEFT JOIN `TblAccount` a ON r.`BankAccId` = a.`Id`
WHERE r.`Id` = @Id;";
            // The INNER JOIN on branch returns null for a reconciliation whose branch row is
            // missing, while a missing account only leaves BankAccName empty.
            var master = await GetDataSingleAsync<BankReconciliationMaster>(SqlQuery, new { Id = id });
            if (master == null) return null;

            // The candidates are bank-account entries dated on or before the statement date that
            // no other reconciliation has stamped. IsCleared falls back to 0 when this
            // reconciliation has no line row for the entry. Results are ordered by date, then Id,
            // for a stable list.
            SqlQuery = @"
SELECT je.`Id` AS JournalEntryId, je.`TranDate`, je.`RefType`, je.`RefTrId`, je.`Narration`, je.`DrAmount`, je.`CrAmount`,
       COALESCE(l.`IsCleared`, 0) AS IsCleared
FROM `TblJournalEntry` je
LEFT JOIN `TblBankReconciliationLine` l ON je.`Id` = l.`JournalEntryId` AND l.`ReconciliationId` = @Id
WHERE je.`AccId` = @BankAccId
  AND je.`TranDate` <= @StatementDate
  AND (je.`ReconciliationId` IS NULL OR je.`ReconciliationId` = @Id)
ORDER BY je.`TranDate` ASC, je.`Id` ASC;";
            master.CandidateLines = (await GetDataListAsync<BankReconciliationCandidateLine>(SqlQuery, new { Id = id, BankAccId = master.BankAccId, StatementDate = master.StatementDate })).ToList();

            return master;
        }

        public async Task<IEnumerable<BankReconciliationMaster>> GetAllAsync()
        {
            // Lists headers only, newest statement first. CandidateLines is not filled here.
            SqlQuery = @"
SELECT r.*, b.`Name` AS BranchName, a.`AccName` AS BankAccName
FROM `TblBankReconciliation` r
INNER JOIN `TblBranch` b ON r.`BranchId` = b.`Id`
LEFT JOIN `TblAccount` a ON r.`BankAccId` = a.`Id`
ORDER BY r.`StatementDate` DESC;";
            return await GetDataListAsync<BankReconciliationMaster>(SqlQuery);
        }
    }
}
