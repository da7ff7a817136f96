/*
 * Reads and writes packing records, which move part of a produced batch out of the
 * packing-in-progress stock status into Available stock while issuing packaging materials from a
 * package BOM. The read methods build lists, a detail view and waiting queues by summing signed
 * ledger quantities (Flow times BaseQty) per batch. FinalizeAsync runs in one transaction: it
 * checks the batch balance, reads the production cost, and works out packaging use per BOM line,
 * carrying fractions in TblPackingRemainder. It then inserts the header and details, posts the
 * packaging issues, and writes the paired batch ledger rows and a journal. CancelAsync undoes this
 * by mirroring the ledger rows, reversing the journal and reducing the stored remainders. The
 * inherited SqlQuery field is reassigned before each query that uses it.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo;

/// <summary>
/// Packing: moves a produced batch from the packing-in-progress stage into
/// available stock, consuming the package BOM's packaging materials and
/// folding their cost into the batch's unit cost. All movement goes through
/// the shared stock ledger.
/// </summary>
public class PackingRecordRepository : ItemTransactionRepoBase, IPackingRecordRepository
{
    public PackingRecordRepository(ITenantContext tenantContext, IMasterRepository<Item> itemRepo,
        IMasterRepository<Unit> unitRepo)
        : base(tenantContext, itemRepo, unitRepo)
    {
    }

    #region List / Detail

    /// <summary>
    /// Packed records in a warehouse and date range (the center Packed list),
    /// enriched with batch identity / expiry and the two labels the
    /// source left as raw ids.
    /// </summary>
    public async Task<List<PackedRecordRow>> GetPackedRecordsAsync(int warehouseId, DateTime fromDate, DateTime toDate)
    {
        // Batch identity and dates come from a subquery over root-batch ledger rows, collapsed to
        // one row per item and batch with MAX. This lets the LEFT JOIN add at most one row per
        // packing record, and a record with no root-batch row still appears with null dates.
        SqlQuery = @"
SELECT pr.`Id`, pr.`VchDateTime`, pr.`ItemId`, i.`ItemCode`, i.`ItemName`, pr.`BatchNumber`,
       bm.`ManBatchNumber`, bm.`ExpiryDate`, bm.`BestBeforeDate`,
       pr.`PackedQty`, bom.`Name` AS PackageBOMName, e.`Name` AS PackingStaffName
FROM `TblPackingRecord` pr
INNER JOIN `TblItem` i ON i.`ItemId` = pr.`ItemId`
LEFT JOIN `TblBOMMaster` bom ON bom.`Id` = pr.`PackageBOMId`
LEFT JOIN `TblEmployee` e ON e.`Id` = pr.`PackingStaffId`
LEFT JOIN (
    SELECT `ItemId`, `BatchNumber`, MAX(`ManBatchNumber`) AS ManBatchNumber,
           MAX(`ExpiryDate`) AS ExpiryDate, MAX(`BestBeforeDate`) AS BestBeforeDate
    FROM `TblStockLedger`
    WHERE `IsRootBatch` = 1 AND `BatchNumber` IS NOT NULL
    GROUP BY `ItemId`, `BatchNumber`
) bm ON bm.`ItemId` = pr.`ItemId` AND bm.`BatchNumber` = pr.`BatchNumber`
WHERE pr.`WarehouseId` = @WarehouseId
  AND pr.`Status` = 1
  AND pr.`VchDateTime` >= @FromDate AND pr.`VchDateTime` < @ToDateExclusive
ORDER BY pr.`VchDateTime` DESC, pr.`Id` DESC;";
        // The date range is inclusive of whole days: fromDate is cut to midnight, and the upper
        // bound is midnight of the day after toDate, matched with "<". A toDate at 14:30 therefore
        // still includes records stamped at 23:59 that day.
        var records = await GetDataListAsync<PackedRecordRow>(SqlQuery, new
        {
            WarehouseId = warehouseId,
            FromDate = fromDate.Date,
            ToDateExclusive = toDate.Date.AddDays(1)
        });
        return records.ToList();
    }

    /// <summary>
    /// Still-under-packing lots in a warehouse - remaining quantity per batch
    /// of the lot's own item - earliest expiry first.
    /// </summary>
    public async Task<List<PackingQueueRow>> GetPackingQueueAsync(int warehouseId)
    {
        // RemainingQty nets inflows (Flow 1) against outflows (Flow -1) per item and batch. HAVING
        // drops batches that are fully used. Ordering on (ExpiryDate IS NULL) first sorts batches
        // with no expiry after the dated ones, so the earliest expiry comes first.
        SqlQuery = @"
SELECT sl.`ItemId`, i.`ItemName`, u.`Code` AS UnitCode, sl.`BatchNumber`, MAX(sl.`ManBatchNumber`) AS ManBatchNumber,
       MIN(sl.`ExpiryDate`) AS ExpiryDate,
       SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` WHEN sl.`Flow` = -1 THEN -sl.`BaseQty` ELSE 0 END) AS RemainingQty
FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON sl.`ItemId` = i.`ItemId`
LEFT JOIN `TblUnits` u ON u.`Id` = i.`BaseUnitId`
WHERE sl.`WarehouseId` = @WarehouseId AND sl.`StockStatus` = 2 AND sl.`BatchNumber` IS NOT NULL
GROUP BY sl.`ItemId`, i.`ItemName`, u.`Code`, sl.`BatchNumber`
HAVING RemainingQty > 0
ORDER BY (ExpiryDate IS NULL), ExpiryDate ASC;";
        var rows = await GetDataListAsync<PackingQueueRow>(SqlQuery, new
        {
            WarehouseId = warehouseId
        });
        return rows.ToList();
    }

    /// <summary>
    /// Batch dates editor write - pushes the new expiry date through the batch
    /// via BatchDateRules. Authorised on the packing edit right.
    /// </summary>
    public async Task<bool> UpdateBatchDatesAsync(int itemId, string batchNumber, DateTime? expiryDate, int userId)
    {
        // The rights check runs before any connection is opened, so a refused user causes no
        // database work.
        if (!await IsUserAuthorizeAsync(userId, AppActivity.Packing, RightType.Edit))
        {
            throw new UnauthorizedAccessException("Not authorised to modify batch dates.");
        }

        using IDbConnection cn = DapperConnection();
        // No transaction is passed, so the helper's update stands on its own. The method reports
        // true only when the helper returns a count above zero.
        return await BatchDateRules.UpdateBatchExpiryAsync(cn, null, itemId, batchNumber, expiryDate) > 0;
    }

    /// <summary>The center list, filtered by branch scope, warehouse, date range and status, newest first.</summary>
    public async Task<List<PackingListRow>> GetCenterListAsync(TransactionListFilter filter, List<int> accessibleBranchIds)
    {
        // A caller's branch filter can only narrow the accessible set. Branches it names that are
        // not accessible are dropped by the Intersect. With no filter, every accessible branch is
        // used.
        List<int> branchIds = filter.BranchIds is { Count: > 0 }
            ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
            : accessibleBranchIds;
        // An empty branch list returns early, which also keeps the "IN @BranchIds" clause from
        // being sent with an empty list.
        if (!branchIds.Any())
        {
            return new List<PackingListRow>();
        }

        // Each optional filter is written as "@Param IS NULL OR ...", so a null filter value
        // switches that condition off. SearchText is matched as a substring of the display label
        // "PackingRecord #<id>", the item name and code, the batch, the BOM name and the staff
        // name. LIMIT is appended only when a limit is given.
        SqlQuery = @"
SELECT pr.`Id`, pr.`VchDateTime`, pr.`CreatedAt`, pr.`ItemId`, i.`ItemCode`, i.`ItemName`, u.`Code` AS UnitCode,
       pr.`BatchNumber`, pr.`PackedQty`, pr.`WarehouseId`, w.`Name` AS WarehouseName, b.`Name` AS BranchName,
       bom.`Name` AS PackageBOMName, e.`Name` AS PackingStaffName, pr.`Status`, pr.`CancelReason`
FROM `TblPackingRecord` pr
INNER JOIN `TblItem` i ON i.`ItemId` = pr.`ItemId`
LEFT JOIN `TblUnits` u ON u.`Id` = i.`BaseUnitId`
INNER JOIN `TblWarehouse` w ON w.`Id` = pr.`WarehouseId`
INNER JOIN `TblBranch` b ON b.`Id` = w.`BranchId`
LEFT JOIN `TblBOMMaster` bom ON bom.`Id` = pr.`PackageBOMId`
LEFT JOIN `TblEmployee` e ON e.`Id` = pr.`PackingStaffId`
WHERE w.`BranchId` IN @BranchIds
  AND (@WarehouseId IS NULL OR pr.`WarehouseId` = @WarehouseId)
  AND (@FromDate IS NULL OR pr.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR pr.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR pr.`Status` = @Status)
  AND (@SearchText IS NULL OR CONCAT('PackingRecord #', pr.`Id`) LIKE CONCAT('%', @SearchText, '%') OR i.`ItemName` LIKE CONCAT('%', @SearchText, '%') OR i.`ItemCode` LIKE CONCAT('%', @SearchText, '%')
       OR pr.`BatchNumber` LIKE CONCAT('%', @SearchText, '%') OR bom.`Name` LIKE CONCAT('%', @SearchText, '%')
       OR e.`Name` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY pr.`VchDateTime` DESC, pr.`Id` DESC" + (filter.Limit.HasValue ? " LIMIT @Limit;" : ";");
        // A blank or whitespace-only search becomes null, which turns the search condition off
        // instead of matching the pattern "%%".
        var rows = await GetDataListAsync<PackingListRow>(SqlQuery, new
        {
            BranchIds = branchIds,
            filter.WarehouseId,
            filter.FromDate,
            filter.ToDate,
            filter.Status,
            SearchText = string.IsNullOrWhiteSpace(filter.SearchText) ? null : filter.SearchText.Trim(),
            filter.Limit
        });
        return rows.ToList();
    }

    /// <summary>One record's source info, its materials and its stock movements by id (any status), reduced to production vs packaging cost and stamped with who created it and who last edited it.</summary>
    public async Task<PackingDetailView?> GetCenterDetailAsync(int id, List<int> accessibleBranchIds)
    {
        // With no accessible branches, no record can pass the branch check, so null is returned
        // without querying.
        if (!accessibleBranchIds.Any())
        {
            return null;
        }

        using IDbConnection cn = DapperConnection();

        // The branch check is in the WHERE clause, so a record in a branch the caller cannot see
        // comes back as null, the same as a missing id. Status is not filtered, so cancelled
        // records are returned as well.
        PackingDetailView? view = await cn.QueryFirstOrDefaultAsync<PackingDetailView>(
            @"
SELECT pr.`Id`, pr.`VchDateTime`, pr.`CreatedAt`, pr.`UpdatedAt`, pr.`ItemId`, i.`ItemCode`, i.`ItemName`, u.`Code` AS UnitCode,
       pr.`BatchNumber`, pr.`PackedQty`, pr.`WarehouseId`, w.`Name` AS WarehouseName, b.`Name` AS BranchName,
       pr.`PackageBOMId`, bom.`Name` AS PackageBOMName, bom.`Qty` AS BomOutputQty, bu.`Code` AS BomOutputUnitCode,
       e.`Name` AS PackingStaffName, pr.`Status`, pr.`CancelReason`, pr.`Note`,
       ua.`Name` AS CreatedByName, um.`Name` AS ModifiedByName,
       (SELECT MAX(r.`ManBatchNumber`) FROM `TblStockLedger` r
        WHERE r.`ItemId` = pr.`ItemId` AND r.`BatchNumber` = pr.`BatchNumber` AND r.`IsRootBatch` = 1) AS ManBatchNumber,
       (SELECT MAX(r.`ExpiryDate`) FROM `TblStockLedger` r
        WHERE r.`ItemId` = pr.`ItemId` AND r.`BatchNumber` = pr.`BatchNumber` AND r.`IsRootBatch` = 1) AS ExpiryDate
FROM `TblPackingRecord` pr
INNER JOIN `TblItem` i ON i.`ItemId` = pr.`ItemId`
LEFT JOIN `TblUnits` u ON u.`Id` = i.`BaseUnitId`
INNER JOIN `TblWarehouse` w ON w.`Id` = pr.`WarehouseId`
INNER JOIN `TblBranch` b ON b.`Id` = w.`BranchId`
LEFT JOIN `TblBOMMaster` bom ON bom.`Id` = pr.`PackageBOMId`
LEFT JOIN `TblUnits` bu ON bu.`Id` = bom.`UnitId`
LEFT JOIN `TblEmployee` e ON e.`Id` = pr.`PackingStaffId`
LEFT JOIN `TblAppUser` ua ON ua.`Id` = pr.`UserIdAdd`
LEFT JOIN `TblAppUser` um ON um.`Id` = pr.`UserIdModify`
WHERE pr.`Id` = @Id AND w.`BranchId` IN @BranchIds;",
            new { Id = id, BranchIds = accessibleBranchIds });

        // Returning here skips the three follow-up queries when the header is missing or not
        // visible.
        if (view == null)
        {
            return null;
        }

        // Both the original rows and the cancellation mirror rows are loaded, ordered so that all
        // "PackingRecord" rows come before the "PackingRecordCancel" rows. Value is signed by
        // Flow: for example, an issue of BaseQty 3 at unit cost 2 gives -6.
        view.StockRows = (await cn.QueryAsync<PackingStockRow>(
            @"
SELECT sl.`ItemId`, sl.`RefDtlId`, sl.`TranDate`, sl.`RefType`, i.`ItemCode`, i.`ItemName`, w.`Name` AS WarehouseName,
       sl.`BatchNumber`, sl.`StockStatus`, sl.`Flow`, sl.`Qty`, u.`Code` AS UnitCode, sl.`BaseQty`,
       COALESCE(sl.`UnitCost`, 0) AS UnitCost, sl.`Flow` * sl.`BaseQty` * COALESCE(sl.`UnitCost`, 0) AS Value
FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
INNER JOIN `TblWarehouse` w ON w.`Id` = sl.`WarehouseId`
LEFT JOIN `TblUnits` u ON u.`Id` = sl.`UnitId`
WHERE sl.`RefType` IN ('PackingRecord', 'PackingRecordCancel') AND sl.`RefTrId` = @Id
ORDER BY sl.`RefType` = 'PackingRecordCancel', sl.`Id`;",
            new { Id = id })).ToList();

        // BomQtyPerOutput and RoundDownWhole are looked up from the record's current package BOM
        // by item and unit. A line with no matching BOM row shows 0 for both.
        view.Materials = (await cn.QueryAsync<PackingMaterialRow>(
            @"
SELECT d.`LineNo`, d.`ItemId`, i.`ItemCode`, i.`ItemName`, u.`Code` AS UnitCode, d.`RawQty`, d.`ConsumedQty`,
       COALESCE((SELECT bd.`Qty` FROM `TblBOMDetail` bd WHERE bd.`BOMId` = @BomId AND bd.`RowItemId` = d.`ItemId` AND bd.`UnitId` = d.`UnitId` LIMIT 1), 0) AS BomQtyPerOutput,
       COALESCE((SELECT bd.`RoundDownWhole` FROM `TblBOMDetail` bd WHERE bd.`BOMId` = @BomId AND bd.`RowItemId` = d.`ItemId` AND bd.`UnitId` = d.`UnitId` LIMIT 1), 0) AS RoundDownWhole
FROM `TblPackingRecordDetail` d
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
LEFT JOIN `TblUnits` u ON u.`Id` = d.`UnitId`
WHERE d.`PackingRecordId` = @Id
ORDER BY d.`LineNo`;",
            new { Id = id, BomId = view.PackageBOMId })).ToList();

        // Only the original posting rows feed the cost breakdown, so the figures stay the same
        // after a cancellation adds mirror rows.
        var posted = view.StockRows.Where(r => r.RefType == "PackingRecord").ToList();

        // Ledger rows refer to detail rows by their Id (RefDtlId), but material rows are keyed by
        // LineNo. This map translates between the two.
        var detailRows = await cn.QueryAsync<(int Id, int LineNo)>(
            "SELECT `Id`, `LineNo` FROM `TblPackingRecordDetail` WHERE `PackingRecordId` = @Id;", new { Id = id });
        var lineOfDetail = detailRows.ToDictionary(d => d.Id, d => d.LineNo);

        // Each material's cost is minus the sum of its issue rows' signed values. For example,
        // issue rows worth -6 and -1.5 give a cost of 7.5.
        foreach (PackingMaterialRow m in view.Materials)
        {
            // GetValueOrDefault yields 0 for an unknown detail id. FinalizeAsync numbers lines
            // from 1, so such a row matches no material line.
            m.Cost = -posted
                .Where(r => r.RefDtlId is int d && lineOfDetail.GetValueOrDefault(d) == m.LineNo && r.Flow == -1)
                .Sum(r => r.Value);
        }

        // FinalizeAsync writes the packed item's own pair of rows without a RefDtlId. The outflow
        // from packing-in-progress carries the production unit cost, and the inflow to Available
        // (next line) carries the blended unit cost. A missing row yields 0.
        view.ProductionUnitCost = posted.FirstOrDefault(r => r.ItemId == view.ItemId && r.RefDtlId == null && r.Flow == -1)?.UnitCost ?? 0m;
        view.PackedUnitCost = posted.FirstOrDefault(r => r.ItemId == view.ItemId && r.RefDtlId == null && r.Flow == 1)?.UnitCost ?? 0m;
        // PackagingCost is the sum of the material costs, so it matches the packaging part folded
        // into the blended cost at finalize time.
        view.PackagingCost = view.Materials.Sum(m => m.Cost);
        // For example, a PackedQty of 30 at a blended cost of 5.5 gives a PackedValue of 165.0000.
        view.PackedValue = Math.Round(view.PackedQty * view.PackedUnitCost, 4);

        return view;
    }

    #endregion

    #region Waiting stage

    /// <summary>Inventory sitting at the in-progress (packing) sub-stage per warehouse/batch, oldest production first.</summary>
    public async Task<List<PackingWaitingRow>> GetWaitingAsync(List<int> accessibleBranchIds, int? warehouseId)
    {
        // An empty branch list returns nothing, which also avoids sending an empty "IN
        // @BranchIds".
        if (!accessibleBranchIds.Any())
        {
            return new List<PackingWaitingRow>();
        }

        // ProducedAt is the earliest inflow date of the batch at this stage, which is used to show
        // the oldest production first. RemainingQty nets inflows against outflows, and HAVING
        // hides batches that are fully packed.
        SqlQuery = @"
SELECT sl.`WarehouseId`, w.`Name` AS WarehouseName, b.`Name` AS BranchName, sl.`ItemId`, i.`ItemCode`, i.`ItemName`,
       u.`Code` AS UnitCode, sl.`BatchNumber`, MAX(sl.`ManBatchNumber`) AS ManBatchNumber, MIN(sl.`ExpiryDate`) AS ExpiryDate,
       MIN(CASE WHEN sl.`Flow` = 1 THEN sl.`TranDate` END) AS ProducedAt,
       SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` WHEN sl.`Flow` = -1 THEN -sl.`BaseQty` ELSE 0 END) AS RemainingQty
FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
LEFT JOIN `TblUnits` u ON u.`Id` = i.`BaseUnitId`
INNER JOIN `TblWarehouse` w ON w.`Id` = sl.`WarehouseId`
INNER JOIN `TblBranch` b ON b.`Id` = w.`BranchId`
WHERE sl.`StockStatus` = @PackingInProgress AND sl.`BatchNumber` IS NOT NULL AND w.`BranchId` IN @BranchIds
  AND (@WarehouseId IS NULL OR sl.`WarehouseId` = @WarehouseId)
GROUP BY sl.`WarehouseId`, w.`Name`, b.`Name`, sl.`ItemId`, i.`ItemCode`, i.`ItemName`, u.`Code`, sl.`BatchNumber`
HAVING RemainingQty > 0
ORDER BY ProducedAt, i.`ItemName`;";
        var rows = await GetDataListAsync<PackingWaitingRow>(SqlQuery, new
        {
            BranchIds = accessibleBranchIds,
            WarehouseId = warehouseId,
            PackingInProgress = (int)StockStatus.PackingInProgress
        });
        return rows.ToList();
    }
    #endregion

    #region CancelAsync / FinalizeAsync

    /// <summary>Cancels a finalized packing: mirrors its ledger rows, reverses its journal and restores the packaging remainders it consumed. Authorised on cancel rights.</summary>
    public async Task<bool> CancelAsync(int id, string reason, int userId)
    {
        // The rights check runs before the reason is validated or a connection is opened.
        await EnsureCancelRightAsync(userId, AppActivity.Packing, "packing records");

        // A null reason is treated as empty, trimmed, rejected if blank and cut to its first 500
        // characters.
        reason = (reason ?? "").Trim();
        if (reason.Length == 0)
        {
            throw new InvalidOperationException("A cancellation reason is required.");
        }
        if (reason.Length > 500)
        {
            reason = reason[..500];
        }

        using IDbConnection cn = DapperConnection();
        // The connection is opened explicitly because BeginTransaction needs an open connection.
        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }

        using IDbTransaction transaction = cn.BeginTransaction();
        try
        {
            // FOR UPDATE locks the header row for the rest of the transaction. A concurrent cancel
            // of the same record waits here and then sees the Cancelled status.
            var header = await cn.QueryFirstOrDefaultAsync<(int Id, PackingRecordStatus Status, int ItemId, string BatchNumber, decimal PackedQty)>(
                "SELECT `Id`, `Status`, `ItemId`, `BatchNumber`, `PackedQty` FROM `TblPackingRecord` WHERE `Id` = @Id FOR UPDATE;",
                new { Id = id }, transaction);

            // When no row is found, the tuple comes back as its default, so an Id of 0 signals a
            // missing record.
            if (header.Id == 0)
            {
                throw new InvalidOperationException("Packing record not found.");
            }
            // Any status other than Finalized is refused, so a record can be cancelled once only.
            if (header.Status != PackingRecordStatus.Finalized)
            {
                throw new InvalidOperationException("This packing is already cancelled.");
            }

            // Reverse the posted stock movements.
            await StockPostingHelper.MirrorRowsAsync(cn, transaction, "PackingRecord", id, "PackingRecordCancel", id, DateTime.Today);

            // Both the ledger mirror and the journal reversal are dated today, not on the original
            // voucher date.
            await CancelJournalAsync(cn, transaction, "PackingRecord", id, DateTime.Today, $"Reversal - Packing of batch {header.BatchNumber} cancelled");

            // Restore the carried remainders the finalize consumed.
            var details = await cn.QueryAsync<(int ItemId, decimal RawQty, decimal ConsumedQty)>(
                "SELECT `ItemId`, `RawQty`, `ConsumedQty` FROM `TblPackingRecordDetail` WHERE `PackingRecordId` = @Id;", new { Id = id }, transaction);
            // Only lines where finalize split off a fraction are touched. The stored remainder is
            // reduced by RawQty minus ConsumedQty and floored at zero. For example, RawQty 2.5 and
            // ConsumedQty 2 take 0.5 off.
            foreach ((int ItemId, decimal RawQty, decimal ConsumedQty) d in details.Where(l => l.RawQty > 0 && l.RawQty != l.ConsumedQty))
            {
                await cn.ExecuteAsync(
                    @"
UPDATE `TblPackingRemainder` SET `RemainderQty` = GREATEST(0, `RemainderQty` - @Change)
WHERE `ItemId` = @ItemId AND `BatchNumber` = @BatchNumber AND `PackagingItemId` = @PackagingItemId;",
                    new { ItemId = header.ItemId, BatchNumber = header.BatchNumber, PackagingItemId = d.ItemId, Change = d.RawQty - d.ConsumedQty }, transaction);
            }

            // The status, reason and modifying user are written only after the stock and journal
            // reversals succeed, all inside the same transaction.
            int rows = await cn.ExecuteAsync(
                "UPDATE `TblPackingRecord` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;",
                new { Status = (int)PackingRecordStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

            await ActivityLogHelper.LogAsync(cn, transaction, "PackingRecord", id, "Cancelled",
                $"Packing of {header.PackedQty:N2} unit(s) of batch {header.BatchNumber} cancelled. Reason: {reason}", userId);

            // Commit covers the mirror rows, the journal reversal, the remainder updates, the
            // status change and the activity log together.
            transaction.Commit();
            return rows > 0;
        }
        catch (Exception ex)
        {
            // Rollback undoes every write in this call. The exception is rethrown with the same
            // message and the original as its inner exception.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Packs part of a batch. The packed quantity leaves the packing-in-progress
    /// stage at production cost and re-enters available stock at blended cost
    /// (production cost plus packaging cost per unit). Packaging materials are
    /// issued per package; round-down lines consume whole units and carry the
    /// fraction to the next packing of the batch.
    /// </summary>
    public async Task<int> FinalizeAsync(PackingRecord model)
    {
        // Both the creator's rights and the packing staff's active status are checked before a
        // connection is opened.
        await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.Packing, "packing records");
        await EnsureActiveEmployeeAsync(model.PackingStaffId, "Packing staff", EmployeeType.PackingStaff);

        using IDbConnection cn = DapperConnection();
        if (cn.State == ConnectionState.Closed)
        {
            cn.Open();
        }

        using IDbTransaction transaction = cn.BeginTransaction();
        try
        {
            // Guardrail: never pack more than remains in the batch at the packing stage.
            SqlQuery = @"
SELECT COALESCE(SUM(CASE WHEN `Flow`=1 THEN `BaseQty` WHEN `Flow`=-1 THEN -`BaseQty` ELSE 0 END), 0)
FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `BatchNumber` = @BatchNumber AND `StockStatus` = @PackingInProgress;";
            // The balance is read inside the transaction, so it reflects the ledger at the moment
            // of posting.
            decimal remaining = await cn.ExecuteScalarAsync<decimal>(SqlQuery,
                new
                {
                    model.ItemId,
                    model.WarehouseId,
                    model.BatchNumber,
                    PackingInProgress = (int)StockStatus.PackingInProgress
                }, transaction);
            // PackedQty must be positive and at most the remaining balance. For example, with 40
            // remaining, 40 is accepted and 40.01 is refused.
            if (model.PackedQty <= 0 || model.PackedQty > remaining)
            {
                throw new InvalidOperationException($"Qty to pack must be between 0 and {remaining:N2} (remaining in this batch).");
            }

            // Production unit cost: what this batch cost to produce, read before any write.
            decimal productionUnitCost = await StockCosting.GetIssueUnitCostAsync(cn, transaction,
                new StockCosting.IssueContext(),
                model.ItemId, model.WarehouseId, model.BatchNumber,
                StockStatus.PackingInProgress, model.PackedQty, model.VchDateTime);

            // The item's base unit is used for the paired ledger rows, which are written with Pack
            // 1 so that Qty and BaseQty are equal.
            int itemUnitId = await cn.ExecuteScalarAsync<int>(
                "SELECT `BaseUnitId` FROM `TblItem` WHERE `ItemId` = @ItemId;",
                new { ItemId = model.ItemId }, transaction);

            // The selected package BOM's lines.
            SqlQuery = "SELECT * FROM `TblBOMDetail` WHERE `BOMId` = @PackageBOMId;";
            IEnumerable<BOMDetail> rows = await cn.QueryAsync<BOMDetail>(SqlQuery,
                new { model.PackageBOMId }, transaction);
            List<BOMDetail> packageLines = rows.ToList();

            // BOM output is converted to base units by multiplying by the item's Pack for the
            // BOM's unit, or by 1 when no item-unit row exists. For example, a Qty of 12 with a
            // Pack of 1 gives 12.
            SqlQuery = @"
SELECT bm.`Qty` * COALESCE(iu.`Pack`, 1)
FROM `TblBOMMaster` bm
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = @ItemId AND iu.`UnitId` = bm.`UnitId`
WHERE bm.`Id` = @PackageBOMId;";
            decimal? bomOutputQty = await cn.ExecuteScalarAsync<decimal?>(SqlQuery,
                new { model.ItemId, model.PackageBOMId }, transaction);
            // ExecuteScalar returns null when the BOM id matches no row, which is reported as a
            // missing BOM.
            if (!bomOutputQty.HasValue)
            {
                throw new InvalidOperationException("The selected Package BOM was not found.");
            }
            // Zero is refused here because the division on the next step would fail. Negative
            // values are refused as well.
            if (bomOutputQty.Value <= 0)
            {
                throw new InvalidOperationException("The Package BOM's output qty must be greater than zero.");
            }

            // For example, a PackedQty of 30 with a BOM output of 12 gives 2.5 packages.
            decimal packagesPacked = model.PackedQty / bomOutputQty.Value;

            // Derive per-line consumption from the number of packages packed.
            model.Details = new List<PackingRecordDetail>();
            int lineNo = 1;
            // Only BOM lines that name an item produce detail lines. Other line types and lines
            // without RowItemId are skipped, and lineNo counts only the kept lines.
            foreach (BOMDetail line in packageLines.Where(l => l.SourceType == BOMLineSourceType.Item && l.RowItemId.HasValue))
            {
                int packagingItemId = line.RowItemId!.Value;
                // For example, a line Qty of 1 per package times 2.5 packages gives a rawNeed of
                // 2.5.
                decimal rawNeed = line.Qty * packagesPacked;
                decimal consumeQty;
                // Round-down lines consume whole units only; the fraction is carried
                // to the next packing of the same batch.
                if (line.RoundDownWhole)
                {
                    SqlQuery = "SELECT `RemainderQty` FROM `TblPackingRemainder` WHERE `ItemId` = @ItemId AND `BatchNumber` = @BatchNumber AND `PackagingItemId` = @PackagingItemId;";
                    // A batch with no stored remainder yet reads as 0.
                    decimal remainder = (await cn.ExecuteScalarAsync<decimal?>(SqlQuery,
                        new { model.ItemId, model.BatchNumber, PackagingItemId = packagingItemId }, transaction)).GetValueOrDefault();
                    // For example, a rawNeed of 2.5 plus a stored 0.4 resolves to 2.9. Of that, 2
                    // units are consumed and 0.9 is stored for the next packing of this item and
                    // batch.
                    decimal resolved = rawNeed + remainder;
                    consumeQty = Math.Floor(resolved);
                    decimal newRemainder = resolved - consumeQty;
                    // The upsert creates the remainder row on the first packing and overwrites it
                    // on later ones. The stored value is replaced with the new remainder, not
                    // added to it.
                    SqlQuery = @"
INSERT INTO `TblPackingRemainder` (`ItemId`, `BatchNumber`, `PackagingItemId`, `RemainderQty`)
VALUES (@ItemId, @BatchNumber, @PackagingItemId, @NewRemainder)
ON DUPLICATE KEY UPDATE `RemainderQty` = @NewRemainder;";
                    await cn.ExecuteAsync(SqlQuery,
                        new { model.ItemId, model.BatchNumber, PackagingItemId = packagingItemId, NewRemainder = newRemainder }, transaction);
                }
                else
                {
                    // Lines without round-down consume the exact fractional quantity.
                    consumeQty = rawNeed;
                }

                // RawQty keeps the unrounded need so that CancelAsync can work out the fraction
                // this packing carried forward.
                model.Details.Add(new PackingRecordDetail
                {
                    LineNo = lineNo++,
                    ItemId = packagingItemId,
                    UnitId = line.UnitId,
                    RawQty = rawNeed,
                    ConsumedQty = consumeQty
                });
            }

            // Header first, so every ledger row written through the posting helper attributes to it.
            SqlQuery = @"
INSERT INTO `TblPackingRecord`
(`ItemId`, `PackageBOMId`, `WarehouseId`, `BatchNumber`, `PackedQty`, `PackingStaffId`, `Status`, `VchDateTime`, `UserIdAdd`)
VALUES
(@ItemId, @PackageBOMId, @WarehouseId, @BatchNumber, @PackedQty, @PackingStaffId, @Status, @VchDateTime, @UserIdAdd);
SELECT LAST_INSERT_ID();";
            // The model itself supplies the parameters, and LAST_INSERT_ID returns the new record
            // id for use as RefTrId.
            int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, model, transaction);
            model.Id = newId;

            // Packaging cost first - the packed lot's blended cost includes it.
            Preference? preferences = await GetPreferencesAsync();
            var packagingRequests = new List<StockMovementRequest>();
            foreach (PackingRecordDetail detail in model.Details)
            {
                // Every detail line gets a row, including zero-quantity lines. Its generated Id
                // becomes RefDtlId on the matching stock issue.
                SqlQuery = @"
INSERT INTO `TblPackingRecordDetail` (`PackingRecordId`, `LineNo`, `ItemId`, `UnitId`, `RawQty`, `ConsumedQty`)
VALUES (@PackingRecordId, @LineNo, @ItemId, @UnitId, @RawQty, @ConsumedQty);
SELECT LAST_INSERT_ID();";
                detail.Id = await cn.ExecuteScalarAsync<int>(SqlQuery,
                    new { PackingRecordId = newId, detail.LineNo, detail.ItemId, detail.UnitId, detail.RawQty, detail.ConsumedQty }, transaction);

                // Zero consumption, which happens when round-down floors to 0, records a detail
                // line but posts no stock.
                if (detail.ConsumedQty <= 0)
                {
                    continue;
                }

                var item = await GetFullItemForPostingAsync(cn, transaction, detail.ItemId);
                // Items whose TypeId is neither 2 nor 3 keep their detail row but are not issued
                // from stock.
                if (item.TypeId != 2 && item.TypeId != 3)
                {
                    continue;
                }
                // The pack factor comes from the packaging item's unit that matches the BOM line's
                // unit, and falls back to 1 when no match exists.
                decimal packagingPack = item.Units?.FirstOrDefault(u => u.UnitId == detail.UnitId)?.Pack ?? 1m;

                packagingRequests.Add(new StockMovementRequest
                {
                    ItemId = detail.ItemId,
                    WarehouseId = model.WarehouseId,
                    UnitId = detail.UnitId,
                    Pack = packagingPack,
                    Qty = detail.ConsumedQty,
                    Flow = StockFlow.Decrease,
                    TranDate = model.VchDateTime,
                    RefType = "PackingRecord",
                    RefTrId = newId,
                    RefDtlId = detail.Id,
                    TrackingMethod = item.TrackingMethod
                });
            }

            if (packagingRequests.Any())
            {
                // All packaging issues are posted in one call. The preference decides whether
                // stock may go negative, and it defaults to false when no preferences exist.
                await StockPostingHelper.PostAsync(cn, transaction, packagingRequests, preferences?.AllowNegativeStock ?? false);
            }

            // Values are read back after posting, so the packaging cost is whatever the posting
            // helper actually costed the issues at.
            var postedValue = await StockPostingHelper.GetPostedValueByDetailAsync(cn, transaction, "PackingRecord", newId, StockFlow.Decrease);
            // Only entries keyed by a positive detail id are kept. Each key matches a detail's Id,
            // which the journal credits use below.
            Dictionary<int, decimal> packagingValue = postedValue
                .Where(kv => kv.Key > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
            decimal totalPackagingCost = packagingValue.Values.Sum();
            // For example, a packaging cost of 15 over 30 packed units gives 0.5 per unit. Added
            // to a production cost of 5.00, that makes a blended cost of 5.50.
            decimal packagingCostPerUnit = model.PackedQty > 0 ? totalPackagingCost / model.PackedQty : 0m;
            decimal blendedUnitCost = productionUnitCost + packagingCostPerUnit;

            // The books-closing check runs inside the transaction, so if it throws, the header,
            // details and packaging postings already written are rolled back.
            await BooksClosingGuard.EnsureOpenAsync(cn, transaction, model.VchDateTime, "posted");

            // The two rows move the same quantity from packing-in-progress to Available. The
            // outflow is at production cost and the inflow at blended cost. RefDtlId is left
            // empty, which GetCenterDetailAsync relies on to find them.
            SqlQuery = @"
INSERT INTO `TblStockLedger` (`ItemId`, `WarehouseId`, `UnitId`, `Pack`, `Qty`, `BaseQty`, `Flow`, `BatchNumber`, `StockStatus`, `UnitCost`, `TranDate`, `RefType`, `RefTrId`)
VALUES
(@ItemId, @WarehouseId, @UnitId, 1, @Qty, @Qty, -1, @BatchNumber, @PackingInProgress, @ProductionUnitCost, @TranDate, 'PackingRecord', @RefTrId),
(@ItemId, @WarehouseId, @UnitId, 1, @Qty, @Qty, 1, @BatchNumber, @Available, @BlendedUnitCost, @TranDate, 'PackingRecord', @RefTrId);";
            await cn.ExecuteAsync(SqlQuery, new
            {
                model.ItemId,
                model.WarehouseId,
                UnitId = itemUnitId,
                Qty = model.PackedQty,
                model.BatchNumber,
                PackingInProgress = (int)StockStatus.PackingInProgress,
                Available = (int)StockStatus.Available,
                ProductionUnitCost = productionUnitCost,
                BlendedUnitCost = blendedUnitCost,
                TranDate = model.VchDateTime,
                RefTrId = newId
            }, transaction);

            // Book the packaging cost against the packed item's inventory (asset),
            // so its stock value reflects the cost folded in above.
            if (totalPackagingCost > 0)
            {
                // The journal rows take the branch from the warehouse.
                int branchId = await cn.ExecuteScalarAsync<int>(
                    "SELECT `BranchId` FROM `TblWarehouse` WHERE `Id` = @Id;", new { Id = model.WarehouseId }, transaction);
                int? inventoryAccId = await cn.ExecuteScalarAsync<int?>(
                    "SELECT `AccIdAsset` FROM `TblItem` WHERE `ItemId` = @ItemId;", new { model.ItemId }, transaction);
                // A missing asset account aborts the whole packing via the rollback.
                if (!inventoryAccId.HasValue)
                {
                    throw new InvalidOperationException("The packed item has no inventory (asset) account.");
                }
                // The debit equals totalPackagingCost, and the credits below are the same
                // per-detail values that summed to it, so the entry balances.
                var journalRows = new List<FiscalApp.Models.TransModels.FinancialModels.JournalEntry>
                {
                    new()
                    {
                        TranDate = model.VchDateTime, AccId = inventoryAccId.Value, DrAmount = totalPackagingCost,
                        RefType = "PackingRecord", RefTrId = newId,
                        Narration = $"Packing {model.BatchNumber} - packaging added",
                        BranchId = branchId, ItemId = model.ItemId
                    }
                };
                // Lines with no posted value, such as skipped item types or zero consumption, get
                // no credit row.
                foreach (PackingRecordDetail detail in model.Details)
                {
                    decimal creditAmount = packagingValue.GetValueOrDefault(detail.Id);
                    if (creditAmount == 0)
                    {
                        continue;
                    }
                    // Each packaging item's own asset account is credited with that item's posted
                    // value.
                    int? costAccId = await cn.ExecuteScalarAsync<int?>(
                        "SELECT `AccIdAsset` FROM `TblItem` WHERE `ItemId` = @ItemId;", new { ItemId = detail.ItemId }, transaction);
                    if (!costAccId.HasValue)
                    {
                        throw new InvalidOperationException($"Packaging item #{detail.ItemId} has no inventory (asset) account.");
                    }
                    journalRows.Add(new FiscalApp.Models.TransModels.FinancialModels.JournalEntry
                    {
                        TranDate = model.VchDateTime, AccId = costAccId.Value, CrAmount = creditAmount,
                        RefType = "PackingRecord", RefTrId = newId,
                        Narration = $"Packing {model.BatchNumber} - packaging used",
                        BranchId = branchId, ItemId = detail.ItemId
                    });
                }
                // The journal is posted only when packaging cost is above zero. A packing with no
                // costed materials writes ledger rows but no journal.
                await PostJournalEntriesAsync1(cn, transaction, journalRows, false);
            }

            await ActivityLogHelper.LogAsync(cn, transaction, "PackingRecord", newId, "Finalized",
                $"Packed {model.PackedQty:N2} unit(s) of batch {model.BatchNumber}. Blended cost/unit: {blendedUnitCost:N4}.", model.UserIdAdd);

            // Commit covers the remainders, header, details, packaging issues, batch ledger pair,
            // journal and activity log together.
            transaction.Commit();
            return newId;
        }
        catch (Exception ex)
        {
            // Rollback undoes every write in this call, including remainder upserts. The exception
            // is rethrown with the same message and the original as its inner exception.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }
    #endregion

    #region GetBatchesForAssembly

    /// <summary>
    /// Batches a build assembly produced that still remain at the packing
    /// stage, earliest expiry first.
    /// </summary>
    public async Task<List<AvailableBatch>> GetBatchesForAssembly(int buildAssemblyId)
    {
        // Batches come from the assembly's own ledger movements.
        string sql = @"
SELECT sl.`BatchNumber`, MIN(sl.`ExpiryDate`) AS ExpiryDate,
       SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` WHEN sl.`Flow` = -1 THEN -sl.`BaseQty` ELSE 0 END) AS RemainingQty
FROM `TblStockLedger` sl
WHERE sl.`StockStatus` = 2
  AND sl.`ItemId` = (SELECT `ItemToProduceId` FROM `TblBuildAssembly` WHERE `Id` = @Id)
  AND sl.`WarehouseId` = (SELECT `WarehouseId` FROM `TblBuildAssembly` WHERE `Id` = @Id)
  AND sl.`BatchNumber` IN (
      SELECT DISTINCT `BatchNumber` FROM `TblStockLedger`
      WHERE `RefType` = 'BuildAssembly' AND `RefTrId` = @Id AND `BatchNumber` IS NOT NULL
  )
GROUP BY sl.`BatchNumber`
HAVING RemainingQty > 0
ORDER BY (ExpiryDate IS NULL), ExpiryDate ASC;";
        // Item and warehouse are taken from the assembly row, and batches are limited to those the
        // assembly's own ledger rows name. Only batches with a positive net balance in StockStatus
        // 2 are returned, dated ones first by earliest expiry.
        var batches = await GetDataListAsync<AvailableBatch>(sql, new
        {
            Id = buildAssemblyId
        });
        return batches.ToList();
    }
    #endregion
}
