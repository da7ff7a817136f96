/*
 * Records transfers of money between two cash or bank accounts as vouchers, each posted as a
 * balanced pair of journal entries. AddAsync, UpdateAsync and CancelAsync first check the user's
 * right through the base class and validate input, then open a connection and run every write
 * inside one database transaction: the voucher row, the journal entries and the activity log. On
 * any failure that transaction is rolled back and the error rethrown wrapped. The read methods
 * join branch and account names onto the stored rows, and GetAccountBalanceAsync sums journal
 * lines on the account's normal side. Each method sets the shared SqlQuery member just before
 * running it.
 */
using Dapper;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Helpers;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using System.Data;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    public class FundTransferRepository : TransactionRepoBase, IFundTransferRepository
    {
        public FundTransferRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// Checks only fields already on the model, without touching the database, so bad input
        /// fails before any connection or transaction opens. For example, FromAccId 5 with ToAccId
        /// 5 is rejected as the same account.
        /// </summary>
        private void Validate(FundTransferMaster model)
        {
            if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
            if (model.FromAccId <= 0 || model.ToAccId <= 0) throw new InvalidOperationException("Both accounts are required.");
            if (model.FromAccId == model.ToAccId) throw new InvalidOperationException("From and To accounts cannot be the same.");
            if (model.Amount <= 0) throw new InvalidOperationException("Amount must be greater than zero.");
        }

        /// <summary>
        /// The account type's ValueIncreaseBy picks the sign, and a missing account or type falls
        /// back to "Debit". With Dr 1000 and Cr 300, a debit-side account gives 700. Any other
        /// value is treated as credit-side and gives 300 - 1000 = -700.
        /// </summary>
        public async Task<decimal> GetAccountBalanceAsync(int accId, DateTime? asOfDate = null)
        {
            SqlQuery = @"
SELECT at.`ValueIncreaseBy` FROM `TblAccount` a
INNER JOIN `TblAccountTypes` at ON a.`AccTypeId` = at.`Id`
WHERE a.`Id` = @AccId;";
            var valueIncreaseBy = await GetDataSingleAsync<string>(SqlQuery, new { AccId = accId }) ?? "Debit";

            // DATE() drops the time part, so entries made at any time on asOfDate are still
            // counted. AsOfDate is always bound as a parameter, even when the fragment is empty.
            var dateFilter = asOfDate.HasValue ? "AND DATE(`TranDate`) <= @AsOfDate" : "";
            SqlQuery = $@"
SELECT COALESCE(SUM(`DrAmount`), 0) AS TotalDr, COALESCE(SUM(`CrAmount`), 0) AS TotalCr
FROM `TblJournalEntry`
WHERE `AccId` = @AccId {dateFilter};";
            // COALESCE turns the sums of an account with no entries into 0 and 0, so the balance
            // comes out as 0.
            var totals = await GetDataSingleAsync<(decimal TotalDr, decimal TotalCr)>(SqlQuery, new { AccId = accId, AsOfDate = asOfDate });

            return valueIncreaseBy == "Debit" ? totals.TotalDr - totals.TotalCr : totals.TotalCr - totals.TotalDr;
        }

        public async Task<bool> AddAsync(FundTransferMaster model)
        {
            // Rights, field checks and account-type checks all run before the transaction, so a
            // rejected request writes nothing.
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.Banking, "fund transfers");
            Validate(model);
            await ValidateCashBankAccountAsync(model.FromAccId, "From");
            await ValidateCashBankAccountAsync(model.ToAccId, "To");

            using var cn = DapperConnection();
            // BeginTransaction needs an open connection, so one returned closed is opened here.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The voucher type is forced whatever the caller sent. The number is assigned on
                // the same connection and transaction, so it rolls back together with the insert.
                model.VchTypeId = (int)VoucherType.FundTransfer;
                var (newVchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblFundTransfer", "VchNo");
                model.VchNo = newVchNo;
                model.FullVchNo = fullVchNo;
                model.Status = FundTransferStatus.Active;

                SqlQuery = @"
INSERT INTO `TblFundTransfer` (`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `FromAccId`, `ToAccId`, `Amount`, `RefNumber`, `Note`, `Status`, `UserIdAdd`)
VALUES (@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @FromAccId, @ToAccId, @Amount, @RefNumber, @Note, @Status, @UserIdAdd);
SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID is read in the same batch on the same connection, giving the id
                // of this row. The status enum is stored as its int value.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.VchTypeId,
                    model.VchNo,
                    model.FullVchNo,
                    model.VchDateTime,
                    model.BranchId,
                    model.FromAccId,
                    model.ToAccId,
                    model.Amount,
                    model.RefNumber,
                    model.Note,
                    Status = (int)model.Status,
                    model.UserIdAdd
                }, transaction);
                model.Id = newId;

                // Debits the receiving account and credits the sending one by the same amount, so
                // the pair nets to zero. For example, 500 moved from cash account 3 to bank
                // account 7 gives bank 7 Dr 500 and cash 3 Cr 500. Both lines carry RefType
                // "FundTransfer" and this id, the same pair CancelAsync later passes to
                // CancelJournalAsync.
                var entries = new List<JournalEntry>
                {
                    new JournalEntry { TranDate = model.VchDateTime, AccId = model.ToAccId, DrAmount = model.Amount, CrAmount = 0, RefType = "FundTransfer", RefTrId = newId, Narration = "Fund Transfer " + model.FullVchNo, BranchId = model.BranchId },
                    new JournalEntry { TranDate = model.VchDateTime, AccId = model.FromAccId, DrAmount = 0, CrAmount = model.Amount, RefType = "FundTransfer", RefTrId = newId, Narration = "Fund Transfer " + model.FullVchNo, BranchId = model.BranchId }
                };
                await PostJournalEntriesAsync(cn, transaction, entries);

                await ActivityLogHelper.LogAsync(cn, transaction, "FundTransfer", newId, "Created", $"Fund Transfer {model.FullVchNo} posted.", model.UserIdAdd);

                transaction.Commit();
                // The commit has already happened, so this only reports whether a positive id came
                // back.
                return newId > 0;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        /// <summary>
        /// A missing account yields a null type id, which matches neither Cash nor Bank, so it gets
        /// the same error as a wrong type. The label only shapes the message.
        /// </summary>
        private async Task ValidateCashBankAccountAsync(int accId, string label)
        {
            SqlQuery = "SELECT `AccTypeId` FROM `TblAccount` WHERE `Id` = @AccId;";
            var typeId = await GetDataSingleAsync<int?>(SqlQuery, new { AccId = accId });
            if (typeId != (int)AccountTypeId.Cash && typeId != (int)AccountTypeId.Bank)
                throw new InvalidOperationException(label + " account must be a Cash or Bank account.");
        }

        public async Task<bool> UpdateAsync(FundTransferMaster model)
        {
            await EnsureModifyRightAsync(model.UserIdModify, AppActivity.Banking, "TblFundTransfer", model.Id, "fund transfer");
            Validate(model);
            await ValidateCashBankAccountAsync(model.FromAccId, "From");
            await ValidateCashBankAccountAsync(model.ToAccId, "To");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT `Status` FROM `TblFundTransfer` WHERE `Id` = @Id;";
                // The status is read inside the transaction, so the check and the update that
                // follows see the same state. A missing row stops with "Not found."
                var status = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = model.Id }, transaction); if (status == null) throw new InvalidOperationException("Not found.");
                // Only Cancelled blocks an edit; any other status may be changed.
                if (status == (int)FundTransferStatus.Cancelled) throw new InvalidOperationException("Cancelled Fund Transfers cannot be edited.");

                // VchTypeId, VchNo, FullVchNo and Status are left out, so editing keeps the
                // voucher's number and status.
                SqlQuery = @"
UPDATE `TblFundTransfer` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `FromAccId` = @FromAccId, `ToAccId` = @ToAccId,
    `Amount` = @Amount, `RefNumber` = @RefNumber, `Note` = @Note, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

                var rows = await cn.ExecuteAsync(SqlQuery, new
                {
                    model.VchDateTime,
                    model.BranchId,
                    model.FromAccId,
                    model.ToAccId,
                    model.Amount,
                    model.RefNumber,
                    model.Note,
                    model.UserIdModify,
                    model.Id
                }, transaction);

                // Builds the same debit/credit pair as AddAsync from the edited values. The
                // narration uses the FullVchNo sent by the caller, not one reread from the table.
                var entries = new List<JournalEntry>
                {
                    new JournalEntry { TranDate = model.VchDateTime, AccId = model.ToAccId, DrAmount = model.Amount, CrAmount = 0, RefType = "FundTransfer", RefTrId = model.Id, Narration = "Fund Transfer " + model.FullVchNo, BranchId = model.BranchId },
                    new JournalEntry { TranDate = model.VchDateTime, AccId = model.FromAccId, DrAmount = 0, CrAmount = model.Amount, RefType = "FundTransfer", RefTrId = model.Id, Narration = "Fund Transfer " + model.FullVchNo, BranchId = model.BranchId }
                };
                await PostJournalEntriesAsync(cn, transaction, entries);

                // When UserIdModify is null, the log entry is credited to UserIdAdd.
                await ActivityLogHelper.LogAsync(cn, transaction, "FundTransfer", model.Id, "Modified", $"Fund Transfer {model.FullVchNo} was modified.", model.UserIdModify ?? model.UserIdAdd);

                transaction.Commit();
                // Reports true only when the UPDATE matched a row.
                return rows > 0;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        /// <summary>
        /// The voucher row is kept and marked Cancelled, and its journal effect is undone through
        /// CancelJournalAsync rather than by deleting entries.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.Banking, "fund transfers");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT `Status` FROM `TblFundTransfer` WHERE `Id` = @Id;";
                var status = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = id }, transaction);
                if (status == null) throw new InvalidOperationException("Not found.");
                // Refusing a second cancel stops the journal from being reversed twice.
                if (status == (int)FundTransferStatus.Cancelled) throw new InvalidOperationException("Already cancelled.");

                // The voucher number is reread from the table so the reversal narration names the
                // stored voucher.
                SqlQuery = "SELECT `FullVchNo` FROM `TblFundTransfer` WHERE `Id` = @Id;";
                var fullVchNo = await cn.ExecuteScalarAsync<string>(SqlQuery, new { Id = id }, transaction);

                // The reversal is dated today, not on the transfer's date. A balance as of an
                // earlier day still includes the original transfer.
                await CancelJournalAsync(cn, transaction, "FundTransfer", id, DateTime.Today, $"Reversal of {fullVchNo} - Cancelled");

                SqlQuery = "UPDATE `TblFundTransfer` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)FundTransferStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, "FundTransfer", id, "Cancelled", $"Cancelled. Reason: {reason}", userId);

                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
        }

        /// <summary>
        /// Inner joins mean a transfer whose branch or either account row is missing is not
        /// returned.
        /// </summary>
        public async Task<FundTransferMaster?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT ft.*, b.`Name` AS BranchName, fa.`AccName` AS FromAccName, ta.`AccName` AS ToAccName
FROM `TblFundTransfer` ft
INNER JOIN `TblBranch` b ON ft.`BranchId` = b.`Id`
INNER JOIN `TblAccount` fa ON ft.`FromAccId` = fa.`Id`
INNER JOIN `TblAccount` ta ON ft.`ToAccId` = ta.`Id`
WHERE ft.`Id` = @Id;";
            return await GetDataSingleAsync<FundTransferMaster>(SqlQuery, new { Id = id });
        }

        /// <summary>
        /// Returns every branch's transfers with no filter, newest voucher date first.
        /// </summary>
        public async Task<IEnumerable<FundTransferMaster>> GetAllAsync()
        {
            SqlQuery = @"
SELECT ft.*, b.`Name` AS BranchName, fa.`AccName` AS FromAccName, ta.`AccName` AS ToAccName
FROM `TblFundTransfer` ft
INNER JOIN `TblBranch` b ON ft.`BranchId` = b.`Id`
INNER JOIN `TblAccount` fa ON ft.`FromAccId` = fa.`Id`
INNER JOIN `TblAccount` ta ON ft.`ToAccId` = ta.`Id`
ORDER BY ft.`VchDateTime` DESC;";
            return await GetDataListAsync<FundTransferMaster>(SqlQuery);
        }

        /// <summary>
        /// A filter's branch list is narrowed to the branches the caller may access; with no list,
        /// all accessible branches are used. For example, filter {1,4} with accessible {1,2} gives
        /// {1}.
        /// </summary>
        public async Task<IEnumerable<FundTransferMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            var effectiveBranchIds = (filter.BranchIds != null && filter.BranchIds.Any())
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;
            // An empty branch set returns nothing without querying, which also avoids running an
            // empty IN list.
            if (!effectiveBranchIds.Any()) return Enumerable.Empty<FundTransferMaster>();

            // Each optional filter that is null switches its condition off. SearchText matches as
            // a substring of the voucher number or of either account name. Results are ordered by
            // voucher number, highest first.
            SqlQuery = @"
SELECT ft.*, b.`Name` AS BranchName, fa.`AccName` AS FromAccName, ta.`AccName` AS ToAccName
FROM `TblFundTransfer` ft
INNER JOIN `TblBranch` b ON ft.`BranchId` = b.`Id`
INNER JOIN `TblAccount` fa ON ft.`FromAccId` = fa.`Id`
INNER JOIN `TblAccount` ta ON ft.`ToAccId` = ta.`Id`
WHERE ft.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR ft.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR ft.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR ft.`Status` = @Status)
  AND (@SearchText IS NULL OR ft.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR fa.`AccName` LIKE CONCAT('%', @SearchText, '%') OR ta.`AccName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY ft.`VchNo` DESC";
            // LIMIT is appended only when a limit is given; otherwise the query just gets its
            // terminator.
            if (filter.Limit.HasValue)
                SqlQuery += " LIMIT @Limit;";
            else
                SqlQuery += ";";

            // Status is passed as its int value, or as null so that the status condition is
            // skipped.
            return await GetDataListAsync<FundTransferMaster>(SqlQuery,
                new
                {
                    BranchIds = effectiveBranchIds,
                    filter.FromDate,
                    filter.ToDate,
                    Status = filter.Status.HasValue ? (int)filter.Status.Value : (int?)null,
                    filter.SearchText,
                    filter.Limit
                });
        }

    }
}
