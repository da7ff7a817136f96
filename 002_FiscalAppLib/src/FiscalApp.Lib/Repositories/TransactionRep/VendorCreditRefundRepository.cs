using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Models.UiModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Repository for managing vendor credit refund transactions.
    /// Handles the recording, consumption, and cancellation of credit refunds.
    /// </summary>
    /// <param name="tenantContext">The context for the current tenant.</param>
    public class VendorCreditRefundRepository(ITenantContext tenantContext) : TransactionRepoBase(tenantContext), IVendorCreditRefundRepository
    {
        /// <summary>
        /// Gets the total available credit for a specific vendor.
        /// </summary>
        /// <param name="vendorId">The ID of the vendor.</param>
        /// <returns>The available credit amount.</returns>
        public async Task<decimal> GetAvailableCreditAsync(int vendorId)
        {
            // This reads outside any transaction, so the figure can change before a refund is
            // saved; AddAsync repeats the check inside its own transaction.
            using var cn = DapperConnection();
            return await GetAvailableVendorCreditAsync(cn, null, vendorId);
        }

        /// <summary>
        /// Every id must be positive and the amount strictly above zero. A zero or negative refund
        /// is rejected here, before any connection is opened.
        /// </summary>
        private void Validate(VendorCreditRefund model)
        {
            if (model.VendorId <= 0) throw new InvalidOperationException("Vendor is required.");
            if (model.PaidFromAccId <= 0) throw new InvalidOperationException("Paid-from account is required.");
            if (model.RefundAmount <= 0) throw new InvalidOperationException("Refund amount must be greater than zero.");
            if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
        }

        /// <summary>
        /// Adds a new vendor credit refund transaction to the system.
        /// </summary>
        /// <param name="model">The refund details to add.</param>
        /// <returns>True if the refund is added successfully.</returns>
        /// <exception cref="InvalidOperationException">Thrown when the refund amount exceeds available vendor credit.</exception>
        public async Task<bool> AddAsync(VendorCreditRefund model)
        {
            // The rights check runs before validation, so a user without create rights gets the
            // permission error even when the model is also invalid.
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.VendorCreditRefundCreate, "vendor credit refunds");

            Validate(model);

            using var cn = DapperConnection();
            // BeginTransaction needs an open connection.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Credit is read on the same connection and transaction that later consumes it.
                // For example, with 300.00 available a refund of 300.00 passes and 300.01 is
                // rejected.
                var available = await GetAvailableVendorCreditAsync(cn, transaction, model.VendorId);
                if (model.RefundAmount > available)
                    throw new InvalidOperationException($"Cannot refund {model.RefundAmount:N2} — only {available:N2} of credit is available for this vendor.");

                // The type id has to be set before AssignVoucherNoAsync, which receives it to pick
                // the numbering.
                model.VchTypeId = (int)VoucherType.VendorCreditRefund;
                var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblVendorCreditRefund", "VchNo");
                model.VchNo = vchNo;
                model.FullVchNo = fullVchNo;
                model.Status = VendorCreditRefundStatus.Saved;

                SqlQuery = @"
INSERT INTO `TblVendorCreditRefund`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `VendorId`, `PaidFromAccId`, `RefundAmount`, `Status`, `Note`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @VendorId, @PaidFromAccId, @RefundAmount, @Status, @Note, @UserIdAdd);
SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID() returns the id generated on this connection. That id links the
                // credit usage rows, the journal lines and the activity log to this voucher.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.VchTypeId,
                    model.VchNo,
                    model.FullVchNo,
                    model.VchDateTime,
                    model.BranchId,
                    model.VendorId,
                    model.PaidFromAccId,
                    model.RefundAmount,
                    Status = (int)model.Status,
                    model.Note,
                    model.UserIdAdd
                }, transaction);

                model.Id = newId;

                // Defensive: wipe any stale credit rows for this voucher id (e.g. left
                // behind by a prior failed posting) so the new consumption below
                // never double-counts them in GetAvailableVendorCreditAsync.
                await CreditLeftoverGuard.ClearForNewVendorDocumentAsync(cn, transaction, newId, null, VendorCreditUsageType.CreditRefund);

                // Consume vendor credit: Credit Refund is treated as a reduction in credit
                await ConsumeVendorCreditAsync(cn, transaction, model.VendorId, model.RefundAmount,
                    VendorCreditUsageType.CreditRefund, newId, model.UserIdAdd);

                // Journal posting
                SqlQuery = "SELECT `AccIdPayable` FROM `TblPreference` WHERE `Id` = 1;";
                // If no payable account is configured, this throws inside the try. The insert and
                // the credit consumption above are then rolled back too.
                var accIdPayable = await cn.ExecuteScalarAsync<int?>(SqlQuery, transaction: transaction)
                    ?? throw new InvalidOperationException("Default Accounts Payable account is not configured in Preferences.");

                // The two lines carry the same amount, so the posting balances. A refund of 250.00
                // credits Accounts Payable 250.00 and debits the paid-from account 250.00.
                var entries = new List<JournalEntry>
                {
                    // Credit AP
                    new() {
                        // The RefType text must match the one CancelAsync passes to
                        // CancelJournalAsync, or the reversal will not find these lines.
                        TranDate = model.VchDateTime,
                        AccId = accIdPayable,
                        DrAmount = 0,
                        CrAmount = model.RefundAmount,
                        RefType = "VendorCreditRefund",
                        RefTrId = newId,
                        Narration = "Vendor Credit Refund " + model.FullVchNo,
                        BranchId = model.BranchId,
                        ClientId = model.VendorId
                    },
                    // Debit Paid From Asset
                    new() {
                        TranDate = model.VchDateTime,
                        AccId = model.PaidFromAccId,
                        DrAmount = model.RefundAmount,
                        CrAmount = 0,
                        RefType = "VendorCreditRefund",
                        RefTrId = newId,
                        Narration = "Vendor Credit Refund " + model.FullVchNo,
                        BranchId = model.BranchId,
                        ClientId = model.VendorId
                    }
                };

                await PostJournalEntriesAsync(cn, transaction, entries, false);

                await ActivityLogHelper.LogAsync(cn, transaction, "VendorCreditRefund", newId, "Created",
                    $"Refund of {model.RefundAmount:N2} issued via {model.FullVchNo}.", model.UserIdAdd);

                transaction.Commit();
                return newId > 0;
            }
            catch (Exception err)
            {
                transaction.Rollback();
                // Callers always receive a plain Exception with the original kept as
                // InnerException. This includes the credit-limit InvalidOperationException.
                throw new Exception(err.Message, err);
            }
        }

        /// <summary>
        /// Retrieves a vendor credit refund by its unique identifier.
        /// </summary>
        /// <param name="id">The ID of the refund.</param>
        /// <returns>The refund details if found; otherwise, null.</returns>
        public async Task<VendorCreditRefund?> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT vcr.*, c.`ClientName` AS VendorName, b.`Name` AS BranchName
FROM `TblVendorCreditRefund` vcr
INNER JOIN `TblClient` c ON vcr.`VendorId` = c.`Id`
INNER JOIN `TblBranch` b ON vcr.`BranchId` = b.`Id`
WHERE vcr.`Id` = @Id;";

            // Because of the inner joins, a refund whose vendor or branch row is missing comes
            // back as null.
            return await GetDataSingleAsync<VendorCreditRefund>(SqlQuery, new { Id = id });
        }

        /// <summary>
        /// Retrieves all vendor credit refunds associated with a specific client (vendor).
        /// </summary>
        /// <param name="ClientId">The ID of the client/vendor.</param>
        /// <returns>A collection of vendor credit refunds.</returns>
        public async Task<IEnumerable<VendorCreditRefund>?> GetAllByClientAsync(int ClientId)
        {
            SqlQuery = @"
SELECT vcr.*, c.`ClientName` AS VendorName, b.`Name` AS BranchName
FROM `TblVendorCreditRefund` vcr
INNER JOIN `TblClient` c ON vcr.`VendorId` = c.`Id`
INNER JOIN `TblBranch` b ON vcr.`BranchId` = b.`Id`
WHERE vcr.`VendorId`=@ClientId
ORDER BY vcr.`VchDateTime` DESC;";

            return await GetDataListAsync<VendorCreditRefund>(SqlQuery, new { ClientId });
        }

        /// <summary>
        /// Retrieves all vendor credit refund transactions.
        /// </summary>
        /// <returns>A collection of all vendor credit refunds.</returns>
        public async Task<IEnumerable<VendorCreditRefund>?> GetAllAsync()
        {
            SqlQuery = @"
SELECT vcr.*, c.`ClientName` AS VendorName, b.`Name` AS BranchName
FROM `TblVendorCreditRefund` vcr
INNER JOIN `TblClient` c ON vcr.`VendorId` = c.`Id`
INNER JOIN `TblBranch` b ON vcr.`BranchId` = b.`Id`
ORDER BY vcr.`VchDateTime` DESC;";

            return await GetDataListAsync<VendorCreditRefund>(SqlQuery, null);
        }

        /// <summary>
        /// Cancels a vendor credit refund, reversing any associated journal entries and restoring credit.
        /// </summary>
        /// <param name="id">The ID of the refund to cancel.</param>
        /// <param name="reason">The reason for cancellation.</param>
        /// <param name="userId">The user performing the cancellation.</param>
        /// <returns>True if cancellation is successful.</returns>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.VendorCreditRefundCreate, "vendor credit refunds");

            using var connection = DapperConnection();
            if (connection.State == ConnectionState.Closed)
                connection.Open();
            using var tran = connection.BeginTransaction();

            try
            {
                SqlQuery = "SELECT * FROM `TblVendorCreditRefund` WHERE `Id` = @Id;";
                // The status is read inside the transaction so the check and the update below work
                // on the same snapshot of this connection.
                var data = await connection.QuerySingleOrDefaultAsync<VendorCreditRefund>(SqlQuery, new { Id = id }, tran);
                if (data == null) throw new InvalidOperationException("Refund not found.");
                // Cancelling twice is refused, since it would restore the consumed credit a second
                // time.
                if (data.Status == VendorCreditRefundStatus.Cancelled) throw new InvalidOperationException("This refund is already cancelled.");

                // Restore RemainingAmount for every source this refund consumed.
                SqlQuery = "SELECT `CreditId`, `Amount` FROM `TblVendorCreditUsage` WHERE `UsageType` = @UsageType AND `TargetTrId` = @Id;";
                var usages = (await connection.QueryAsync<(int CreditId, decimal Amount)>(SqlQuery, new { UsageType = (int)VendorCreditUsageType.CreditRefund, Id = id }, tran)).ToList();

                // Each usage row returns its own amount to the credit it drew from. For example,
                // rows (5, 100.00) and (9, 50.00) add 100.00 to credit 5 and 50.00 to credit 9.
                foreach (var u in usages)
                {
                    SqlQuery = "UPDATE `TblVendorCredit` SET `RemainingAmount` = `RemainingAmount` + @Amount WHERE `Id` = @CreditId;";
                    await connection.ExecuteAsync(SqlQuery, new { Amount = u.Amount, CreditId = u.CreditId }, tran);
                }

                // Remove usage records
                SqlQuery = "DELETE FROM `TblVendorCreditUsage` WHERE `UsageType` = @UsageType AND `TargetTrId` = @Id;";
                // This runs after the restore loop because these rows are the only record of which
                // credits were consumed and by how much.
                await connection.ExecuteAsync(SqlQuery, new { UsageType = (int)VendorCreditUsageType.CreditRefund, Id = id }, tran);

                // Reverse journal entries
                await CancelJournalAsync(connection, tran, "VendorCreditRefund", id, DateTime.Today,
                    "Reversal of " + data.FullVchNo + " - Cancelled");

                // Mark voucher cancelled
                SqlQuery = "UPDATE `TblVendorCreditRefund` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";

                var rows = await connection.ExecuteAsync(SqlQuery, new
                {
                    Status = (int)VendorCreditRefundStatus.Cancelled,
                    Reason = reason,
                    UserId = userId,
                    Id = id
                }, tran);

                await ActivityLogHelper.LogAsync(connection, tran, "VendorCreditRefund", id, "Cancelled",
                    "Cancelled. Reason: " + reason, userId);

                tran.Commit();
                // False means the status update matched no row. The other steps have still been
                // committed.
                return rows > 0;
            }
            catch (Exception ex)
            {
                tran.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets a filtered list of vendor credit refunds based on search criteria and branch access.
        /// </summary>
        /// <param name="filter">The filter criteria.</param>
        /// <param name="accessibleBranchIds">List of branch IDs the user is allowed to access.</param>
        /// <returns>A collection of matching vendor credit refunds.</returns>
        public async Task<IEnumerable<VendorCreditRefund>?> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // When branches are requested, only those the user may access are kept. When none are
            // requested, all accessible branches are used.
            var scopedBranchIds = filter.BranchIds != null && filter.BranchIds.Any()
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;

            // An empty scope returns an empty list without querying the database.
            if (!scopedBranchIds.Any()) return Enumerable.Empty<VendorCreditRefund>();

            // A null filter value turns its condition off. The search text matches anywhere in the
            // voucher number or the vendor name.
            SqlQuery = @"
SELECT vcr.*, c.`ClientName` AS VendorName, b.`Name` AS BranchName
FROM `TblVendorCreditRefund` vcr
INNER JOIN `TblClient` c ON vcr.`VendorId` = c.`Id`
INNER JOIN `TblBranch` b ON vcr.`BranchId` = b.`Id`
WHERE vcr.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR vcr.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR vcr.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR vcr.`Status` = @Status)
  AND (@SearchText IS NULL OR vcr.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR c.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY vcr.`VchNo` DESC";

            // LIMIT is appended only when a limit is given; otherwise every matching row is
            // returned.
            if (filter.Limit.HasValue)
            {
                SqlQuery += " LIMIT @Limit;";
            }
            else
            {
                SqlQuery += ";";
            }

            return await GetDataListAsync<VendorCreditRefund>(SqlQuery, new
            {
                BranchIds = scopedBranchIds,
                filter.FromDate,
                filter.ToDate,
                filter.Status,
                filter.SearchText,
                filter.Limit
            });
        }
    }
}
