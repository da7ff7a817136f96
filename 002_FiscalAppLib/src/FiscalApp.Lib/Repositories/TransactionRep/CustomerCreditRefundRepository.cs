/*
 * Records customer credit refunds. Adding one checks it against the customer's available credit,
 * assigns a voucher number, inserts the row, consumes credit and posts a two-line journal, all
 * inside one database transaction. Cancelling reads the usage rows written for the refund, adds
 * their amounts back to each credit's remaining balance, deletes those rows, reverses the journal
 * and marks the refund cancelled, again in one transaction. The read methods share one join of
 * refund, client and branch, and the filtered list keeps only branches the caller can access. The
 * queries written here are built in the inherited SqlQuery field just before they run.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// The primary constructor hands the tenant context to the base class, which supplies the
    /// connection and query helpers used below.
    /// </summary>
    public class CustomerCreditRefundRepository(ITenantContext tenantContext)
        : TransactionRepoBase(tenantContext), ICustomerCreditRefundRepository
    {
        /// <summary>
        /// Opens its own connection and passes a null transaction, so the figure is read outside
        /// any write transaction and may change before a later add. AddAsync repeats the check
        /// inside its own transaction.
        /// </summary>
        public async Task<decimal> GetAvailableCreditAsync(int customerId)
        {
            using IDbConnection cn = DapperConnection();
            return await GetAvailableCustomerCreditAsync(cn, null, customerId);
        }

        /// <summary>
        /// Rejects zero or negative ids and amounts with InvalidOperationException. It runs after
        /// the create-right check and before any connection is opened, so invalid input reaches no
        /// data.
        /// </summary>
        private void Validate(CustomerCreditRefund model)
        {
            if (model.CustomerId <= 0) throw new InvalidOperationException("Customer is required.");
            if (model.PaidFromAccId <= 0) throw new InvalidOperationException("Paid-from account is required.");
            if (model.RefundAmount <= 0) throw new InvalidOperationException("Refund amount must be greater than zero.");
            if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
        }

        /// <summary>
        /// Returns true when the insert yields a positive id. Any failure after the transaction
        /// starts rolls every step back and is rethrown as a plain Exception with the same message
        /// and the original as inner exception.
        /// </summary>
        public async Task<bool> AddAsync(CustomerCreditRefund model)
        {
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.CustomerCreditRefund, "customer credit refunds");
            Validate(model);

            using IDbConnection cn = DapperConnection();
            // The connection is opened explicitly because BeginTransaction needs an open
            // connection.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // Guard: cannot refund more than the customer's remaining credit balance.
                decimal available = await GetAvailableCustomerCreditAsync(cn, transaction, model.CustomerId);
                if (model.RefundAmount > available)
                    throw new InvalidOperationException(
                        $"Cannot refund {model.RefundAmount:N2} — only {available:N2} of credit is available for this customer.");

                // The type id is set before numbering because AssignVoucherNoAsync receives it
                // together with the table and column to number.
                model.VchTypeId = 42;
                var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblCustomerCreditRefund", nameof(CustomerCreditRefund.VchNo));
                model.VchNo = vchNo;
                model.FullVchNo = fullVchNo;
                // Status is set on the model before the insert so the stored row and the returned
                // model agree. The enum is cast to int for the Status parameter.
                model.Status = CustomerCreditRefundStatus.Posted;

                SqlQuery = @"
INSERT INTO `TblCustomerCreditRefund`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `CustomerId`, `PaidFromAccId`, `RefundAmount`, `Status`, `Note`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @CustomerId, @PaidFromAccId, @RefundAmount, @Status, @Note, @UserIdAdd);
SELECT LAST_INSERT_ID();";

                // The INSERT and LAST_INSERT_ID run as one batch on the same connection, so the
                // returned scalar is the id of the row just inserted.
                int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.VchTypeId,
                    model.VchNo,
                    model.FullVchNo,
                    model.VchDateTime,
                    model.BranchId,
                    model.CustomerId,
                    model.PaidFromAccId,
                    model.RefundAmount,
                    Status = (int)model.Status,
                    model.Note,
                    model.UserIdAdd
                }, transaction);

                // newId is written back before the credit, journal and log steps, which all
                // reference the refund by this id.
                model.Id = newId;

                // Runs only once the new id exists, with the refund usage type, and before any
                // credit is consumed.
                await CreditLeftoverGuard.ClearForNewCustomerDocumentAsync(
                    cn, transaction, newId,
                    targetUsageType: CustomerCreditUsageType.CustomerCreditRefund);

                // Consume the customer's remaining credit.
                await ConsumeCustomerCreditAsync(cn, transaction, model.CustomerId, model.RefundAmount,
                    CustomerCreditUsageType.CustomerCreditRefund, newId, model.UserIdAdd);

                // DR Accounts Receivable (the customer's credit balance is settled), CR Paid-From Account.
                SqlQuery = @"SELECT `AccIdReceivable` FROM `TblPreference` WHERE `Id` = 1;";
                // Reads a nullable int, so a missing preference row or a NULL column becomes null
                // and aborts the whole refund through the rollback.
                int? arAccId = await cn.ExecuteScalarAsync<int?>(SqlQuery, null, transaction);
                if (arAccId == null)
                    throw new InvalidOperationException("Default Accounts Receivable account is not configured in Preferences.");

                // Both lines carry RefundAmount, so debits equal credits. For example, a 250.00
                // refund debits receivable 250.00 and credits the paid-from account 250.00. Both
                // lines share the RefType and RefTrId that CancelAsync later passes to
                // CancelJournalAsync.
                var jrnList = new List<JournalEntry>
                {
                    new()
                    {
                        TranDate = model.VchDateTime, AccId = arAccId.Value,
                        DrAmount = model.RefundAmount, CrAmount = 0,
                        RefType = "CustomerCreditRefund", RefTrId = newId,
                        Narration = "Customer Credit Refund " + model.FullVchNo,
                        BranchId = model.BranchId, ClientId = model.CustomerId
                    },
                    new()
                    {
                        TranDate = model.VchDateTime, AccId = model.PaidFromAccId,
                        DrAmount = 0, CrAmount = model.RefundAmount,
                        RefType = "CustomerCreditRefund", RefTrId = newId,
                        Narration = "Customer Credit Refund " + model.FullVchNo,
                        BranchId = model.BranchId, ClientId = model.CustomerId
                    }
                };
                await PostJournalEntriesAsync(cn, transaction, jrnList);

                // The log entry is written inside the transaction, so it is discarded if the
                // commit does not happen.
                await ActivityLogHelper.LogAsync(cn, transaction, nameof(CustomerCreditRefund), newId,
                    "Created",
                    $"Refund of {model.RefundAmount:N2} issued via {model.FullVchNo}.",
                    model.UserIdAdd);

                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns null when no row matches. The inner joins also drop a refund whose client or
        /// branch row is missing.
        /// </summary>
        public async Task<CustomerCreditRefund?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT ccr.*, c.`ClientName` AS CustomerName, b.`Name` AS BranchName
FROM `TblCustomerCreditRefund` ccr
INNER JOIN `TblClient` c ON ccr.`CustomerId` = c.`Id`
INNER JOIN `TblBranch` b ON ccr.`BranchId` = b.`Id`
WHERE ccr.`Id` = @Id;";
            return await GetDataSingleAsync<CustomerCreditRefund>(SqlQuery, new { Id = id });
        }

        /// <summary>
        /// Sorted newest first by voucher date, with no branch restriction. GetFiltered is the
        /// method that scopes rows by branch.
        /// </summary>
        public async Task<IEnumerable<CustomerCreditRefund>> GetAllAsync()
        {
            SqlQuery = @"
SELECT ccr.*, c.`ClientName` AS CustomerName, b.`Name` AS BranchName
FROM `TblCustomerCreditRefund` ccr
INNER JOIN `TblClient` c ON ccr.`CustomerId` = c.`Id`
INNER JOIN `TblBranch` b ON ccr.`BranchId` = b.`Id`
ORDER BY ccr.`VchDateTime` DESC;";
            return await GetDataListAsync<CustomerCreditRefund>(SqlQuery);
        }

        public async Task<IEnumerable<CustomerCreditRefund>> GetForCustomerAsync(int customerId)
        {
            SqlQuery = @"
SELECT ccr.*, c.`ClientName` AS CustomerName, b.`Name` AS BranchName
FROM `TblCustomerCreditRefund` ccr
INNER JOIN `TblClient` c ON ccr.`CustomerId` = c.`Id`
INNER JOIN `TblBranch` b ON ccr.`BranchId` = b.`Id`
WHERE ccr.`CustomerId` = @CustomerId
ORDER BY ccr.`VchDateTime` DESC;";
            return await GetDataListAsync<CustomerCreditRefund>(SqlQuery, new { CustomerId = customerId });
        }

        /// <summary>
        /// Returns true when the status update touched a row. Existence and status are read inside
        /// the transaction, so a second cancel sees Cancelled and throws.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.CustomerCreditRefund, "customer credit refunds");

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT * FROM `TblCustomerCreditRefund` WHERE `Id` = @Id;";
                // A plain select without joins. Only Status and FullVchNo are used from it.
                var existing = await cn.QuerySingleOrDefaultAsync<CustomerCreditRefund>(SqlQuery, new { Id = id }, transaction);
                if (existing == null) throw new InvalidOperationException("Refund not found.");
                if (existing.Status == CustomerCreditRefundStatus.Cancelled) throw new InvalidOperationException("Already cancelled.");

                // Reverse customer-credit usages: restore each credit's remaining balance, then delete the usage rows.
                SqlQuery = @"
SELECT `CreditId`, `Amount` FROM `TblCustomerCreditUsage` WHERE `UsageType` = @UsageType AND `TargetTrId` = @Id;";
                // The rows are materialised with ToList before the loop, so the reader is finished
                // before the UPDATE commands run on the same connection.
                var usages = (await cn.QueryAsync<(int CreditId, decimal Amount)>(
                    SqlQuery, new { UsageType = (int)CustomerCreditUsageType.CustomerCreditRefund, Id = id }, transaction)).ToList();
                foreach (var usage in usages)
                {
                    // Each usage row restores its own credit. For example, usages of 100 and 50
                    // against credits 7 and 9 add 100 to credit 7 and 50 to credit 9.
                    SqlQuery = "UPDATE `TblCustomerCredit` SET `RemainingAmount` = `RemainingAmount` + @Amount WHERE `Id` = @CreditId;";
                    await cn.ExecuteAsync(SqlQuery, new { Amount = usage.Amount, CreditId = usage.CreditId }, transaction);
                }
                // The delete comes after the restores because the amounts must be read first.
                // Deleting first would lose what has to be added back.
                SqlQuery = "DELETE FROM `TblCustomerCreditUsage` WHERE `UsageType` = @UsageType AND `TargetTrId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { UsageType = (int)CustomerCreditUsageType.CustomerCreditRefund, Id = id }, transaction);

                // The reversal is dated today, not on the original voucher date.
                await CancelJournalAsync(cn, transaction, "CustomerCreditRefund", id, DateTime.Today, "Reversal of " + existing.FullVchNo + " - Cancelled");

                SqlQuery = "UPDATE `TblCustomerCreditRefund` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                int rows = await cn.ExecuteAsync(SqlQuery, new
                {
                    Status = (int)CustomerCreditRefundStatus.Cancelled,
                    Reason = reason,
                    UserId = userId,
                    Id = id
                }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, nameof(CustomerCreditRefund), id,
                    "Cancelled", "Cancelled. Reason: " + reason, userId);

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
        /// When the filter names branches, only those the caller can access are kept. For example,
        /// a filter of {1,4} with access to {1,2,3} gives {1}. A null or empty filter list falls
        /// back to all accessible branches.
        /// </summary>
        public async Task<IEnumerable<CustomerCreditRefund>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            var effectiveBranchIds = filter.BranchIds != null && filter.BranchIds.Any()
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;

            // With no branch left, the method returns an empty result without querying.
            if (!effectiveBranchIds.Any())
                return Enumerable.Empty<CustomerCreditRefund>();

            // Each optional condition is written as "@X IS NULL OR ...", so a null filter value
            // switches that condition off. Dapper expands BranchIds into the IN list. The search
            // text matches anywhere in the voucher number or the client name.
            SqlQuery = @"
SELECT ccr.*, c.`ClientName` AS CustomerName, b.`Name` AS BranchName
FROM `TblCustomerCreditRefund` ccr
INNER JOIN `TblClient` c ON ccr.`CustomerId` = c.`Id`
INNER JOIN `TblBranch` b ON ccr.`BranchId` = b.`Id`
WHERE ccr.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR ccr.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR ccr.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR ccr.`Status` = @Status)
  AND (@SearchText IS NULL OR ccr.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR c.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY ccr.`VchNo` DESC";

            // LIMIT is appended only when a limit is set; otherwise the Limit parameter is passed
            // but not referenced.
            if (filter.Limit.HasValue)
                SqlQuery += " LIMIT @Limit;";
            else
                SqlQuery += ";";

            return await GetDataListAsync<CustomerCreditRefund>(SqlQuery, new
            {
                BranchIds = effectiveBranchIds,
                filter.FromDate,
                filter.ToDate,
                filter.Status,
                filter.SearchText,
                filter.Limit
            });
        }
    }
}
