/*
 * Stores stock requests in which one branch's warehouse asks another branch's warehouse for items,
 * as a header row plus numbered item lines, and moves each request through Pending, Cancelled and
 * Converted. Create and edit check the user's rights and validate the request first, then write
 * the header, the lines and an activity-log entry in one transaction. Only Pending requests can be
 * edited or cancelled. MarkConvertedAsync and ReopenAsync run on the caller's connection and
 * transaction, so the request's status changes commit or roll back together with the stock
 * transfer made from it. The read methods join branch and warehouse names onto every header row.
 */
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Helpers;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.UiModels;
using FiscalApp.Lib.Repositories.TransactionRep;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public class InventoryRequestRepository : ItemTransactionRepoBase, IInventoryRequestRepository
    {
        public InventoryRequestRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo, IMasterRepository<Unit> unitRepo)
            : base(tenantContext, itemRepo, unitRepo)
        {
        }

        /// <summary>
        /// Rejects non-positive ids, a target warehouse equal to the requesting one, and detail
        /// lists with no line above zero quantity. For example, lines with quantities 0 and -2
        /// throw, while 0 and 5 pass, and the 0 line is later skipped on insert.
        /// </summary>
        private void Validate(InventoryRequestMaster model)
        {
            if (model.RequestingBranchId <= 0 || model.RequestingWarehouseId <= 0) throw new InvalidOperationException("Requesting branch/warehouse is required.");
            if (model.TargetBranchId <= 0 || model.TargetWarehouseId <= 0) throw new InvalidOperationException("Target branch/warehouse is required.");
            if (model.RequestingWarehouseId == model.TargetWarehouseId) throw new InvalidOperationException("Target warehouse cannot be the same as the requesting warehouse.");
            if (model.Details == null || !model.Details.Any(d => d.RequestedQty > 0)) throw new InvalidOperationException("At least one item line is required.");
        }

        public async Task<bool> AddAsync(InventoryRequestMaster model)
        {
            // The rights check runs before validation and before any connection is opened, so an
            // unauthorised user is refused even when the model is also invalid.
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.StockTransfer, "inventory requests");
            Validate(model);

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The voucher type is fixed here because AssignVoucherNoAsync takes it to produce
                // the number. That assignment runs inside the transaction, so a later failure
                // rolls it back along with the insert.
                model.VchTypeId = 33;
                (int vchNo, string fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblInventoryRequest", "VchNo");
                model.VchNo = vchNo;
                model.FullVchNo = fullVchNo;

                SqlQuery = @"
INSERT INTO `TblInventoryRequest` (`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `RequestingBranchId`, `RequestingWarehouseId`, `TargetBranchId`, `TargetWarehouseId`, `Status`, `Note`, `UserIdAdd`)
VALUES (@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @RequestingBranchId, @RequestingWarehouseId, @TargetBranchId, @TargetWarehouseId, @Status, @Note, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                // New requests always start as Pending, whatever Status the model carries.
                // LAST_INSERT_ID returns the new header id on this same connection.
                int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new { model.VchTypeId, model.VchNo, model.FullVchNo, model.VchDateTime, model.RequestingBranchId, model.RequestingWarehouseId, model.TargetBranchId, model.TargetWarehouseId, Status = (int)InventoryRequestStatus.Pending, model.Note, model.UserIdAdd }, transaction);

                model.Id = newId;
                int lineNo = 1;
                foreach (InventoryRequestDetail line in model.Details.Where(d => d.RequestedQty > 0))
                {
                    line.RequestId = newId;
                    line.LineNo = lineNo++;

                    SqlQuery = "INSERT INTO `TblInventoryRequestDetail` (`RequestId`, `LineNo`, `ItemId`, `UnitId`, `RequestedQty`) VALUES (@RequestId, @LineNo, @ItemId, @UnitId, @RequestedQty);";
                    await cn.ExecuteAsync(SqlQuery, line, transaction);
                }

                // The log entry is written in the same transaction, so it exists only if the
                // request itself commits.
                await ActivityLogHelper.LogAsync(cn, transaction, "InventoryRequest", newId, "Created", $"Inventory Request {model.FullVchNo} raised.", model.UserIdAdd);
                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // Every failure, including validation errors raised inside the block, is rethrown
                // as a plain Exception with the same message and the original as its inner
                // exception.
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<bool> UpdateAsync(InventoryRequestMaster model)
        {
            // This checks modify rights against the stored row identified by model.Id.
            await EnsureModifyRightAsync(model.UserIdModify, AppActivity.StockTransfer, "TblInventoryRequest", model.Id, "inventory request", false);
            Validate(model);

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT `Status` FROM `TblInventoryRequest` WHERE `Id` = @Id;";
                // The status is read inside the transaction that also performs the update, so the
                // Pending check and the write form one unit.
                int? currentStatus = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { model.Id }, transaction);
                if (currentStatus is null) throw new InvalidOperationException("Not found.");
                if (currentStatus.Value != (int)InventoryRequestStatus.Pending) throw new InvalidOperationException("Only Pending requests can be edited.");

                // The voucher number, type and status are not in the SET list, so an edit cannot
                // renumber the request or change its state.
                SqlQuery = @"
UPDATE `TblInventoryRequest` SET
    `VchDateTime` = @VchDateTime, `RequestingBranchId` = @RequestingBranchId, `RequestingWarehouseId` = @RequestingWarehouseId,
    `TargetBranchId` = @TargetBranchId, `TargetWarehouseId` = @TargetWarehouseId, `Note` = @Note, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                int rows = await cn.ExecuteAsync(SqlQuery, new { model.VchDateTime, model.RequestingBranchId, model.RequestingWarehouseId, model.TargetBranchId, model.TargetWarehouseId, model.Note, model.UserIdModify, model.Id }, transaction);

                // Lines are replaced wholesale: all old detail rows are deleted and the kept lines
                // are reinserted, renumbered from 1.
                SqlQuery = "DELETE FROM `TblInventoryRequestDetail` WHERE `RequestId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { model.Id }, transaction);

                int lineNo = 1;
                foreach (InventoryRequestDetail line in model.Details.Where(d => d.RequestedQty > 0))
                {
                    line.RequestId = model.Id;
                    line.LineNo = lineNo++;

                    SqlQuery = "INSERT INTO `TblInventoryRequestDetail` (`RequestId`, `LineNo`, `ItemId`, `UnitId`, `RequestedQty`) VALUES (@RequestId, @LineNo, @ItemId, @UnitId, @RequestedQty);";
                    await cn.ExecuteAsync(SqlQuery, line, transaction);
                }

                // The log text uses the FullVchNo sent by the caller, not the stored one. When
                // UserIdModify is null, the entry is attributed to UserIdAdd.
                await ActivityLogHelper.LogAsync(cn, transaction, "InventoryRequest", model.Id, "Modified", $"Inventory Request {model.FullVchNo} modified.", model.UserIdModify ?? model.UserIdAdd);
                transaction.Commit();
                // The result reflects only the header update's affected-row count.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.StockTransfer, "inventory requests");

            // The status read and the update below each run as separate calls with no shared
            // transaction.
            SqlQuery = "SELECT `Status` FROM `TblInventoryRequest` WHERE `Id` = @Id;";
            int? currentStatus = await GetDataSingleAsync<int?>(SqlQuery, new { Id = id });
            if (currentStatus is null) throw new InvalidOperationException("Not found.");
            if (currentStatus.Value != (int)InventoryRequestStatus.Pending) throw new InvalidOperationException("Only Pending requests can be cancelled.");

            SqlQuery = "UPDATE `TblInventoryRequest` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
            int rows = await ExecuteAsync(SqlQuery, new { Status = (int)InventoryRequestStatus.Cancelled, Reason = reason, UserId = userId, Id = id });

            // The log entry goes through a fresh connection with a null transaction, so it is
            // written after the status update has already been applied.
            using var cn = DapperConnection();
            await ActivityLogHelper.LogAsync(cn, null, "InventoryRequest", id, "Cancelled", $"Cancelled. Reason: {reason}", userId);
            return rows > 0;
        }

        /// <summary>Marks the request Converted, linking the stock transfer made from it. The row must still be Pending (optimistic concurrency — two
        /// fulfillers racing can't both convert the same request; the loser's update touches 0 rows and this throws).</summary>
        public async Task<bool> MarkConvertedAsync(int id, int stockTransferId, IDbConnection cn, IDbTransaction transaction)
        {
            // The Status = @Pending condition makes the update itself the Pending check. A request
            // that was cancelled or already converted matches no row.
            SqlQuery = "UPDATE `TblInventoryRequest` SET `Status` = @Status, `LinkedStockTransferId` = @StockTransferId WHERE `Id` = @Id AND `Status` = @Pending;";
            int rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)InventoryRequestStatus.Converted, StockTransferId = stockTransferId, Id = id, Pending = (int)InventoryRequestStatus.Pending }, transaction);
            if (rows == 0) throw new InvalidOperationException("This request is no longer pending — it may have already been converted or cancelled by someone else.");
            // The method never returns false. Failure always surfaces as the exception above,
            // which lets the caller roll back its transaction.
            return true;
        }

        /// <summary>Reverses the above, used when the stock transfer made from this request is cancelled.</summary>
        public async Task<bool> ReopenAsync(int id, int stockTransferId, int userId, IDbConnection cn, IDbTransaction transaction)
        {
            // The update matches only when the request is Converted and linked to this exact
            // transfer, so cancelling an unrelated transfer leaves the request untouched.
            SqlQuery = @"
UPDATE `TblInventoryRequest` SET `Status` = @Pending, `LinkedStockTransferId` = NULL, `UserIdModify` = @UserId
WHERE `Id` = @Id AND `Status` = @Converted AND `LinkedStockTransferId` = @StockTransferId;";
            int rows = await cn.ExecuteAsync(SqlQuery, new { Pending = (int)InventoryRequestStatus.Pending, Converted = (int)InventoryRequestStatus.Converted, UserId = userId, Id = id, StockTransferId = stockTransferId }, transaction);
            // When no row matches, the method returns false without throwing and without logging,
            // leaving it to the caller to decide whether that matters.
            if (rows > 0)
            {
                await ActivityLogHelper.LogAsync(cn, transaction, "InventoryRequest", id, "Reopened", "Pending again: the stock transfer made from it was cancelled.", userId);
            }
            return rows > 0;
        }

        public async Task<InventoryRequestMaster?> GetByIdAsync(int id)
        {
            // The joins are INNER, so a request whose branch or warehouse row is missing is not
            // found, and the method returns null.
            SqlQuery = @"
SELECT ir.*, rb.`Name` AS RequestingBranchName, rw.`Name` AS RequestingWarehouseName,
       tb.`Name` AS TargetBranchName, tw.`Name` AS TargetWarehouseName
FROM `TblInventoryRequest` ir
INNER JOIN `TblBranch` rb ON ir.`RequestingBranchId` = rb.`Id`
INNER JOIN `TblWarehouse` rw ON ir.`RequestingWarehouseId` = rw.`Id`
INNER JOIN `TblBranch` tb ON ir.`TargetBranchId` = tb.`Id`
INNER JOIN `TblWarehouse` tw ON ir.`TargetWarehouseId` = tw.`Id`
WHERE ir.`Id` = @Id;";
            var master = await GetDataSingleAsync<InventoryRequestMaster>(SqlQuery, new { Id = id });
            if (master is null) return null;

            // Detail lines whose item row is missing are dropped by the INNER JOIN. A missing unit
            // only leaves UnitCode null, because that join is LEFT.
            SqlQuery = @"
SELECT d.*, i.`ItemName`, i.`ItemCode`, u.`Code` AS UnitCode
FROM `TblInventoryRequestDetail` d
INNER JOIN `TblItem` i ON d.`ItemId` = i.`ItemId`
LEFT JOIN `TblUnits` u ON d.`UnitId` = u.`Id`
WHERE d.`RequestId` = @Id ORDER BY d.`LineNo` ASC;";
            var details = await GetDataListAsync<InventoryRequestDetail>(SqlQuery, new { Id = id });
            master.Details = details.ToList();
            return master;
        }

        public async Task<IEnumerable<InventoryRequestMaster>> GetAllAsync()
        {
            // This returns every request with no branch filter, newest first by voucher date.
            SqlQuery = @"
SELECT ir.*, rb.`Name` AS RequestingBranchName, rw.`Name` AS RequestingWarehouseName,
       tb.`Name` AS TargetBranchName, tw.`Name` AS TargetWarehouseName
FROM `TblInventoryRequest` ir
INNER JOIN `TblBranch` rb ON ir.`RequestingBranchId` = rb.`Id`
INNER JOIN `TblWarehouse` rw ON ir.`RequestingWarehouseId` = rw.`Id`
INNER JOIN `TblBranch` tb ON ir.`TargetBranchId` = tb.`Id`
INNER JOIN `TblWarehouse` tw ON ir.`TargetWarehouseId` = tw.`Id`
ORDER BY ir.`VchDateTime` DESC;";
            return await GetDataListAsync<InventoryRequestMaster>(SqlQuery, null);
        }

        // A request belongs to both branches (requesting/target).
        public async Task<IEnumerable<InventoryRequestMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // A branch filter from the caller is narrowed to the branches the user can access. For
            // example, a filter of 3 and 5 with accessible branches 1 and 3 leaves only 3. With no
            // filter, all accessible branches are used.
            var branchIds = filter.BranchIds != null && filter.BranchIds.Any()
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;

            // When nothing is left after narrowing, an empty result is returned and the query
            // never runs.
            if (!branchIds.Any()) return Enumerable.Empty<InventoryRequestMaster>();

            // A request matches when either its requesting or its target branch is in the list.
            // The optional warehouse filter compares only the requesting warehouse, and the search
            // text is matched against the voucher number and both warehouse names.
            SqlQuery = @"
SELECT ir.*, rb.`Name` AS RequestingBranchName, rw.`Name` AS RequestingWarehouseName,
       tb.`Name` AS TargetBranchName, tw.`Name` AS TargetWarehouseName
FROM `TblInventoryRequest` ir
INNER JOIN `TblBranch` rb ON ir.`RequestingBranchId` = rb.`Id`
INNER JOIN `TblWarehouse` rw ON ir.`RequestingWarehouseId` = rw.`Id`
INNER JOIN `TblBranch` tb ON ir.`TargetBranchId` = tb.`Id`
INNER JOIN `TblWarehouse` tw ON ir.`TargetWarehouseId` = tw.`Id`
WHERE (ir.`RequestingBranchId` IN @BranchIds OR ir.`TargetBranchId` IN @BranchIds)
  AND (@WarehouseId IS NULL OR ir.`RequestingWarehouseId` = @WarehouseId)
  AND (@FromDate IS NULL OR ir.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR ir.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR ir.`Status` = @Status)
  AND (@SearchText IS NULL OR ir.`FullVchNo` LIKE CONCAT('%', @SearchText, '%')
       OR rw.`Name` LIKE CONCAT('%', @SearchText, '%')
       OR tw.`Name` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY ir.`VchNo` DESC";
            // LIMIT is appended only when a limit was given. Otherwise every matching row comes
            // back.
            if (filter.Limit.HasValue)
            {
                SqlQuery += " LIMIT @Limit;";
            }
            else
            {
                SqlQuery += ";";
            }
            return await GetDataListAsync<InventoryRequestMaster>(SqlQuery, new
            {
                BranchIds = branchIds,
                filter.WarehouseId,
                filter.FromDate,
                filter.ToDate,
                filter.Status,
                filter.SearchText,
                filter.Limit,
            });
        }

        public async Task<IEnumerable<InventoryRequestMaster>> GetPendingForWarehouseAsync(int targetWarehouseId)
        {
            // These are the requests waiting on this target warehouse, oldest first so they can be
            // fulfilled in arrival order.
            SqlQuery = @"
SELECT ir.*, rb.`Name` AS RequestingBranchName, rw.`Name` AS RequestingWarehouseName,
       tb.`Name` AS TargetBranchName, tw.`Name` AS TargetWarehouseName
FROM `TblInventoryRequest` ir
INNER JOIN `TblBranch` rb ON ir.`RequestingBranchId` = rb.`Id`
INNER JOIN `TblWarehouse` rw ON ir.`RequestingWarehouseId` = rw.`Id`
INNER JOIN `TblBranch` tb ON ir.`TargetBranchId` = tb.`Id`
INNER JOIN `TblWarehouse` tw ON ir.`TargetWarehouseId` = tw.`Id`
WHERE ir.`TargetWarehouseId` = @TargetWarehouseId AND ir.`Status` = @Pending
ORDER BY ir.`VchDateTime` ASC;";
            return await GetDataListAsync<InventoryRequestMaster>(SqlQuery, new { TargetWarehouseId = targetWarehouseId, Pending = (int)InventoryRequestStatus.Pending });
        }
    }
}
