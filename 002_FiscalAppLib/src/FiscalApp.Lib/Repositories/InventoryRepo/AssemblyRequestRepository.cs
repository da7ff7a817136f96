/*
 * Saves, reads and updates assembly requests in MySQL through Dapper, and checks each request
 * against the branch, warehouse, item, unit and BOM tables before it is written. Each write runs
 * in its own transaction: it locks the request row with SELECT … FOR UPDATE, checks the stored
 * status, updates the row, writes an activity-log entry and commits. The static hooks run on the
 * connection and transaction of the build-assembly code, do not commit, and move a request between
 * Posted, InProduction and Produced as its assembly is linked, changes status or is released.
 * GetMaterialsAsync scales the BOM's component lines to the requested quantity and reports on-hand
 * stock per warehouse from the stock ledger. Each method assigns the inherited SqlQuery before it
 * runs it.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo;

/// <summary>
/// Assembly Request — demand to make an assembled item, qty at a time, against a
/// chosen BOM. A request is saved as Draft or Posted. Only a Posted request can be
/// converted into a Build Assembly, and a request has at most one assembly.
///
/// The assembly side reports what it did through LinkNewAssemblyAsync /
/// SyncAssemblyStatusAsync / ReleaseAssemblyAsync.
/// </summary>
public class AssemblyRequestRepository : TransactionRepoBase, IAssemblyRequestRepository
{
    // ------------------------------------------------------------------ //
    // Auditing
    // ------------------------------------------------------------------ //

    public const string RefType = "AssemblyRequest";
    /// <summary>
    /// AddAsync looks up this code in TblVoucherType to get the voucher type id; if no row has this
    /// code, the insert stops with an error and nothing is written.
    /// </summary>
    private const string VoucherCode = "ASMREQ";

    // ------------------------------------------------------------------ //
    // Dependencies
    // ------------------------------------------------------------------ //

    private readonly IBOMRepository _bomRepo;

    /// <summary>
    /// The BOM repository is used only by GetMaterialsAsync, which needs the BOM header quantity
    /// and its build lines.
    /// </summary>
    public AssemblyRequestRepository(
        ITenantContext tenantContext,
        IBOMRepository bomRepo) : base(tenantContext)
    {
        _bomRepo = bomRepo;
    }

    // ------------------------------------------------------------------ //
    // Reads
    // ------------------------------------------------------------------ //

    private const string SelectSql = """
        SELECT r.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName,
               i.`ItemName` AS ItemToProduceName, i.`ItemCode` AS ItemToProduceCode, u.`Code` AS UnitCode,
               bm.`Name` AS BOMName, e.`Name` AS ProductionStaffName, ba.`FullVchNo` AS BuildAssemblyVchNo,
               cu.`Name` AS CancelledByName
        FROM `TblAssemblyRequest` r
        INNER JOIN `TblBranch` b ON r.`BranchId` = b.`Id`
        INNER JOIN `TblWarehouse` w ON r.`WarehouseId` = w.`Id`
        INNER JOIN `TblItem` i ON r.`ItemToProduceId` = i.`ItemId`
        INNER JOIN `TblBOMMaster` bm ON r.`BOMId` = bm.`Id`
        LEFT JOIN `TblUnits` u ON r.`UnitId` = u.`Id`
        LEFT JOIN `TblEmployee` e ON r.`ProductionStaffId` = e.`Id`
        LEFT JOIN `TblBuildAssembly` ba ON r.`BuildAssemblyId` = ba.`Id`
        LEFT JOIN `TblAppUser` cu ON r.`CancelledBy` = cu.`Id`
        """;

    // ------------------------------------------------------------------ //
    // Validation
    // ------------------------------------------------------------------ //

    private async Task ValidateAsync(AssemblyRequest model)
    {
        // Saving accepts only Draft or Posted. In this class InProduction and Produced are set
        // only by the assembly hooks, and Cancelled only by CancelAsync.
        if (model.Status is not (AssemblyRequestStatus.Draft or AssemblyRequestStatus.Posted))
            throw new InvalidOperationException("A request can only be saved as Draft or Posted.");
        if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
        if (model.WarehouseId <= 0) throw new InvalidOperationException("Production warehouse is required.");
        if (model.ItemToProduceId <= 0) throw new InvalidOperationException("Item to produce is required.");
        if (model.UnitId <= 0) throw new InvalidOperationException("Unit is required.");
        if (model.Qty <= 0) throw new InvalidOperationException("Qty must be greater than zero.");
        if (model.BOMId <= 0) throw new InvalidOperationException("A BOM must be selected.");
        // default is DateTime.MinValue, so an unset target date is rejected.
        if (model.TargetDate == default) throw new InvalidOperationException("Target date is required.");
        // Rejects integers cast to the priority enum that match no named member.
        if (!Enum.IsDefined(model.Priority)) throw new InvalidOperationException("Select a priority.");

        await EnsureActiveEmployeeAsync(model.ProductionStaffId, "Production staff",
            EmployeeType.ProductionStaff);

        // The query returns null when the warehouse is missing or inactive. Null never equals a
        // BranchId that passed the check above, so those cases fail with the same message as a
        // warehouse of another branch.
        var warehouseBranch = await ExecuteScalarAsync<int?>("""
            SELECT `BranchId` FROM `TblWarehouse` WHERE `Id` = @WarehouseId AND `IsActive` = 1;
            """, new { WarehouseId = model.WarehouseId });
        if (warehouseBranch != model.BranchId)
            throw new InvalidOperationException("The production warehouse must be an active warehouse of the selected branch.");

        // A missing item gives null, which also fails the comparison with the assembly item type.
        var itemType = await ExecuteScalarAsync<int?>("""
            SELECT `TypeId` FROM `TblItem` WHERE `ItemId` = @ItemToProduceId;
            """, new { model.ItemToProduceId });
        if (itemType != (int)ItemType.InventoryAssembly)
            throw new InvalidOperationException("Only Inventory Assembly items can be requested for production.");

        // The unit must be one of the units registered for the item in TblItemUnit.
        var unitOk = await ExecuteScalarAsync<int>("""
            SELECT COUNT(*) FROM `TblItemUnit` WHERE `ItemId` = @ItemToProduceId AND `UnitId` = @UnitId;
            """, new { model.ItemToProduceId, model.UnitId });
        if (unitOk == 0) throw new InvalidOperationException("The unit is not one of the item's units.");

        // The BOM must belong to the same item, be active and be of the Production type. A BOM of
        // another item or type counts as zero rows.
        var bomOk = await ExecuteScalarAsync<int>("""
            SELECT COUNT(*) FROM `TblBOMMaster`
            WHERE `Id` = @BOMId AND `ItemToProduceId` = @ItemToProduceId
              AND `IsActive` = 1 AND `BOMType` = @Production;
            """, new
        {
            model.BOMId,
            model.ItemToProduceId,
            Production = (int)BOMType.Production
        });
        if (bomOk == 0)
            throw new InvalidOperationException("The BOM must be an active production BOM of the item.");
    }

    // ------------------------------------------------------------------ //
    // Create / Update
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Creates a request as Draft or Posted.
    /// </summary>
    public async Task<int> AddAsync(AssemblyRequest model)
    {
        // The rights check and ValidateAsync run before the connection and transaction open, so
        // their reads are not inside the insert's transaction.
        await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.AssemblyRequest, "assembly requests");

        await ValidateAsync(model);

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // The voucher type and the number assigned next are read inside the transaction, so
            // the number is only kept if the insert commits.
            var typeId = await cn.ExecuteScalarAsync<int?>("""
                SELECT `Id` FROM `TblVoucherType` WHERE `Code` = @VoucherCode;
                """, new { VoucherCode }, transaction);
            model.VchTypeId = typeId ?? throw new InvalidOperationException(
                "The Assembly Request voucher type is missing. Optimize the company database first.");

            (model.VchNo, model.FullVchNo) = await AssignVoucherNoAsync(
                cn, transaction, model.VchTypeId, "TblAssemblyRequest");

            SqlQuery = """
                INSERT INTO `TblAssemblyRequest`
                (`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `ItemToProduceId`, `UnitId`, `Qty`, `BOMId`,
                 `ProductionStaffId`, `Priority`, `TargetDate`, `Status`, `Note`, `UserIdAdd`)
                VALUES
                (@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @ItemToProduceId, @UnitId, @Qty, @BOMId,
                 @ProductionStaffId, @Priority, @TargetDate, @Status, @Note, @UserIdAdd);
                SELECT LAST_INSERT_ID();
                """;

            // LAST_INSERT_ID gives the auto-increment id of the row just inserted on this
            // connection. Writing it back to model.Id lets the log entry and the caller use it.
            model.Id = await cn.ExecuteScalarAsync<int>(SqlQuery, Params(model), transaction);

            // The log action depends on the saved status: "Posted" for a posted request,
            // "DraftCreated" otherwise.
            await ActivityLogHelper.LogAsync(cn, transaction,
                RefType, model.Id,
                model.Status == AssemblyRequestStatus.Posted ? "Posted" : "DraftCreated",
                $"Assembly Request {model.FullVchNo} saved as {model.Status}.",
                model.UserIdAdd);

            transaction.Commit();
            return model.Id;
        }
        catch (Exception ex)
        {
            // Any failure, including a validation exception thrown inside the block, undoes the
            // voucher numbering, the insert and the log entry. The error is rethrown as a plain
            // Exception with the same message and the original as its inner exception.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Edits a request while it is Draft or Posted. A draft may be posted; a posted
    /// request cannot be turned back into a draft.
    /// </summary>
    public async Task<bool> UpdateAsync(AssemblyRequest model)
    {
        await EnsureModifyRightAsync(model.UserIdModify, AppActivity.AssemblyRequest,
            "TblAssemblyRequest", model.Id, "assembly request");

        await ValidateAsync(model);

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // FOR UPDATE holds the row until commit or rollback, so no other transaction can
            // change the status between this check and the UPDATE below.
            var current = await LockAsync(cn, transaction, model.Id)
                          ?? throw new InvalidOperationException("Not found.");
            var status = (AssemblyRequestStatus)current.Status;

            // The stored status decides whether editing is allowed, not the incoming model.
            // Requests that are linked to an assembly or cancelled are refused.
            if (status is not (AssemblyRequestStatus.Draft or AssemblyRequestStatus.Posted))
                throw new InvalidOperationException(
                    $"This request is {status} and can no longer be edited.");

            // Allowed moves are Draft to Draft, Draft to Posted and Posted to Posted. Only Posted
            // back to Draft is refused here.
            if (status == AssemblyRequestStatus.Posted && model.Status == AssemblyRequestStatus.Draft)
                throw new InvalidOperationException(
                    "A posted request cannot be turned back into a draft.");

            // The voucher type, numbers, BuildAssemblyId and UserIdAdd are not in the SET list, so
            // an edit keeps the number given at creation and any assembly link.
            SqlQuery = """
                UPDATE `TblAssemblyRequest` SET
                    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `ItemToProduceId` = @ItemToProduceId,
                    `UnitId` = @UnitId, `Qty` = @Qty, `BOMId` = @BOMId, `ProductionStaffId` = @ProductionStaffId, `Priority` = @Priority,
                    `TargetDate` = @TargetDate, `Status` = @Status, `Note` = @Note, `UserIdModify` = @UserIdModify
                WHERE `Id` = @Id;
                """;

            var rows = await cn.ExecuteAsync(SqlQuery, Params(model), transaction);

            // Posting a draft is logged with LogCreatedFromDraftAsync; any other edit is logged as
            // "Modified". If UserIdModify is null, UserIdAdd is logged as the user.
            if (status == AssemblyRequestStatus.Draft && model.Status == AssemblyRequestStatus.Posted)
                await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, RefType, model.Id,
                    $"Assembly Request {current.FullVchNo}", model.UserIdModify ?? model.UserIdAdd);
            else
                await ActivityLogHelper.LogAsync(cn, transaction, RefType, model.Id, "Modified",
                    $"Assembly Request {current.FullVchNo} — status now {model.Status}.",
                    model.UserIdModify ?? model.UserIdAdd);

            transaction.Commit();
            // The result is true only when the UPDATE reports at least one affected row.
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Both the insert and the update use these values. Enums are sent as their integer values, and
    /// TargetDate is cut to its date part, so 2024-05-10 15:30 is stored as 2024-05-10 00:00.
    /// </summary>
    private static object Params(AssemblyRequest model) => new
    {
        model.Id, model.VchTypeId, model.VchNo, model.FullVchNo, model.VchDateTime,
        model.BranchId, model.WarehouseId, model.ItemToProduceId, model.UnitId, model.Qty, model.BOMId,
        model.ProductionStaffId, Priority = (int)model.Priority,
        TargetDate = model.TargetDate.Date, Status = (int)model.Status,
        model.Note, model.UserIdAdd, model.UserIdModify
    };

    // ------------------------------------------------------------------ //
    // Cancel
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Cancels a request that is neither produced nor already cancelled, and clears
    /// its link to an assembly.
    /// </summary>
    public async Task<bool> CancelAsync(int id, string reason, int userId)
    {
        // The rights check runs first, then a blank or whitespace-only reason is refused before
        // any database work.
        await EnsureCancelRightAsync(userId, AppActivity.AssemblyRequest, "assembly requests");

        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("A reason is required.");

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            var current = await LockAsync(cn, transaction, id)
                          ?? throw new InvalidOperationException("Not found.");

            // Only Produced and Cancelled are refused, so Draft, Posted and InProduction requests
            // can all be cancelled.
            switch ((AssemblyRequestStatus)current.Status)
            {
                case AssemblyRequestStatus.Produced:
                    throw new InvalidOperationException(
                        "This request is already produced and cannot be cancelled.");
                case AssemblyRequestStatus.Cancelled:
                    throw new InvalidOperationException("This request is already cancelled.");
            }

            // Cancelling also clears BuildAssemblyId, so SyncAssemblyStatusAsync and
            // ReleaseAssemblyAsync no longer find this request by its assembly id. CancelledAt
            // uses the database server's UTC clock, and the reason is stored trimmed.
            SqlQuery = """
                UPDATE `TblAssemblyRequest` SET `Status` = @Status, `BuildAssemblyId` = NULL, `CancelReason` = @Reason,
                    `CancelledAt` = UTC_TIMESTAMP(), `CancelledBy` = @UserId, `UserIdModify` = @UserId
                WHERE `Id` = @Id;
                """;
            var rows = await cn.ExecuteAsync(SqlQuery, new
            {
                Id = id, Status = (int)AssemblyRequestStatus.Cancelled, Reason = reason.Trim(), UserId = userId
            }, transaction);

            await ActivityLogHelper.LogAsync(cn, transaction, RefType, id, "Cancelled",
                $"Assembly Request {current.FullVchNo} cancelled. Reason: {reason.Trim()}", userId);

            transaction.Commit();
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    // ------------------------------------------------------------------ //
    // Queries
    // ------------------------------------------------------------------ //

    public async Task<AssemblyRequest?> GetByIdAsync(int id)
    {
        // Because SelectSql uses INNER JOINs, a request whose branch, warehouse, item or BOM row
        // is missing comes back as null, the same as an unknown id.
        SqlQuery = SelectSql + " WHERE r.`Id` = @Id;";
        return await GetDataSingleAsync<AssemblyRequest>(SqlQuery, new { Id = id });
    }

    public async Task<IEnumerable<AssemblyRequest>> GetFiltered(
        TransactionListFilter filter,
        List<int> accessibleBranchIds)
    {
        // Requested branches are narrowed to the ones the user can access. For example, a filter
        // of {1, 5} with access to {1, 2} gives {1}. A null or empty filter uses every accessible
        // branch.
        var branchIds = filter.BranchIds != null && filter.BranchIds.Any()
            ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
            : accessibleBranchIds;

        // When no branch is left, an empty list is returned without a query, so the IN list is
        // never empty.
        if (!branchIds.Any()) return Enumerable.Empty<AssemblyRequest>();

        // Each optional condition tests its parameter for NULL first, so a null filter value turns
        // that condition off. The search text matches the voucher number, item name or production
        // staff name.
        SqlQuery = SelectSql + """

            WHERE r.`BranchId` IN @BranchIds
              AND (@WarehouseId IS NULL OR r.`WarehouseId` = @WarehouseId)
              AND (@FromDate IS NULL OR r.`VchDateTime` >= @FromDate)
              AND (@ToDate IS NULL OR r.`VchDateTime` <= @ToDate)
              AND (@Status IS NULL OR r.`Status` = @Status)
              AND (@SearchText IS NULL OR r.`FullVchNo` LIKE CONCAT('%', @SearchText, '%')
                   OR i.`ItemName` LIKE CONCAT('%', @SearchText, '%')
                   OR e.`Name` LIKE CONCAT('%', @SearchText, '%'))
            ORDER BY r.`VchNo` DESC
            """;
        // LIMIT is added only when the filter sets a limit. Otherwise every matching row is
        // returned, newest voucher number first.
        SqlQuery += filter.Limit.HasValue ? " LIMIT @Limit;" : ";";

        return await GetDataListAsync<AssemblyRequest>(SqlQuery, new
        {
            BranchIds = branchIds,
            filter.WarehouseId,
            filter.FromDate,
            filter.ToDate,
            filter.Status,
            filter.SearchText,
            filter.Limit
        });
    }

    /// <summary>
    /// Open requests at a warehouse — posted or in production — ordered by target
    /// date, then highest priority first.
    /// </summary>
    public async Task<IEnumerable<AssemblyRequest>> GetOpenForWarehouseAsync(int warehouseId)
    {
        // Rows are sorted by earliest target date, then by the higher Priority value, then by
        // voucher number.
        SqlQuery = SelectSql + """

            WHERE r.`WarehouseId` = @WarehouseId AND r.`Status` IN (@Posted, @InProduction)
            ORDER BY r.`TargetDate`, r.`Priority` DESC, r.`VchNo`;
            """;
        return await GetDataListAsync<AssemblyRequest>(SqlQuery, new
        {
            WarehouseId = warehouseId,
            Posted = (int)AssemblyRequestStatus.Posted,
            InProduction = (int)AssemblyRequestStatus.InProduction
        });
    }

    /// <summary>
    /// What the request needs and how much of it the warehouses of its branch hold.
    /// Read-only.
    /// </summary>
    public async Task<AssemblyRequestMaterials> GetMaterialsAsync(
        AssemblyRequest request,
        List<int> accessibleWarehouseIds)
    {
        var result = new AssemblyRequestMaterials();

        // The BOM supplies the header quantity and unit, and the component lines that are scaled
        // below.
        var bom = await _bomRepo.GetByIdAsync(request.BOMId)
                  ?? throw new InvalidOperationException("The request's BOM was not found.");

        SqlQuery = "SELECT `UnitId`, `Pack` FROM `TblItemUnit` WHERE `ItemId` = @ItemId;";
        // Builds a map from unit to pack size for the produced item. If a unit appears twice, its
        // first pack is used; a pack of zero or less counts as 1.
        var unitPack = (await GetDataListAsync<(int UnitId, decimal Pack)>(SqlQuery,
                new { ItemId = request.ItemToProduceId }))
            .GroupBy(p => p.UnitId)
            .ToDictionary(g => g.Key, g => g.First().Pack <= 0 ? 1m : g.First().Pack);

        // Both quantities are converted to base units before they are divided. A request for 10 in
        // a unit with pack 12 is 120; a BOM that yields 24 in a pack-1 unit is 24; the multiplier
        // is 120 / 24 = 5. A unit missing from the map counts as pack 1, and a BOM quantity of
        // zero gives a multiplier of 0.
        var requestBase = request.Qty * unitPack.GetValueOrDefault(request.UnitId, 1m);
        var bomBase = bom.Qty * unitPack.GetValueOrDefault(bom.UnitId, 1m);
        result.Multiplier = bomBase > 0 ? Math.Round(requestBase / bomBase, 4) : 0m;

        // Build lines with the same item and unit are merged and their quantities added. Names,
        // codes and pack come from the first line of each group.
        var lines = (bom.BuildLines ?? new())
            .GroupBy(l => new { l.RowItemId, l.UnitId })
            .Select(g => new
            {
                RowItemId = g.Key.RowItemId,
                UnitId = g.Key.UnitId,
                First = g.First(),
                Qty = g.Sum(l => l.Qty),
                Pack = g.First().Pack <= 0 ? 1m : g.First().Pack
            })
            .ToList();

        // A BOM with no lines returns a result that has only the multiplier, with no warehouses
        // and no rows.
        if (!lines.Any()) return result;

        // Lists the active warehouses of the request's branch that are either the production
        // warehouse or accessible to the user. The production warehouse comes first, then the rest
        // by name.
        SqlQuery = """
            SELECT `Id` AS WarehouseId, `Name` AS WarehouseName FROM `TblWarehouse`
            WHERE `BranchId` = @BranchId AND `IsActive` = 1 AND (`Id` = @WarehouseId OR `Id` IN @WarehouseIds)
            ORDER BY (`Id` = @WarehouseId) DESC, `Name`;
            """;
        // When the user has no accessible warehouses, the list {0} is passed instead, so the IN
        // clause still gets a value.
        result.Warehouses = (await GetDataListAsync<WarehouseOnHandRow>(SqlQuery, new
        {
            BranchId = request.BranchId,
            request.WarehouseId,
            WarehouseIds = accessibleWarehouseIds.Any() ? accessibleWarehouseIds : new List<int> { 0 }
        })).ToList();

        var warehouseIds = result.Warehouses.Select(w => w.WarehouseId).ToList();

        // On-hand quantity in base units: Flow 1 adds BaseQty, Flow -1 subtracts it, any other
        // flow adds nothing. Only ledger rows with StockStatus 1 are counted.
        SqlQuery = """
            SELECT sl.`ItemId`, sl.`WarehouseId`,
                   SUM(CASE sl.`Flow` WHEN 1 THEN sl.`BaseQty` WHEN -1 THEN -sl.`BaseQty` ELSE 0 END) AS OnHandQty
            FROM `TblStockLedger` sl
            WHERE sl.`ItemId` IN @ItemIds AND sl.`WarehouseId` IN @WarehouseIds AND sl.`StockStatus` = 1
            GROUP BY sl.`ItemId`, sl.`WarehouseId`;
            """;
        var stock = (await GetDataListAsync<(int ItemId, int WarehouseId, decimal OnHandQty)>(SqlQuery,
            new { ItemIds = lines.Select(l => l.RowItemId).Distinct().ToList(), WarehouseIds = warehouseIds })).ToList();

        foreach (var line in lines)
        {
            // RequiredQty is the merged line quantity times the multiplier, rounded to 4 places.
            // For example, 3 per BOM × 5 = 15.
            var row = new AssemblyRequestMaterialRow
            {
                ItemId = line.RowItemId,
                ItemName = line.First.RowItemName,
                ItemCode = line.First.RowItemCode,
                UnitId = line.UnitId,
                UnitCode = line.First.UnitCode,
                RequiredQty = Math.Round(line.Qty * result.Multiplier, 4)
            };

            // Every listed warehouse gets an entry, and warehouses with no ledger rows show 0. The
            // base on-hand is divided by the line's pack to give a quantity in the line's unit: 60
            // base units with pack 12 gives 5.
            foreach (var w in warehouseIds)
            {
                var baseQty = stock.Where(o => o.ItemId == line.RowItemId && o.WarehouseId == w)
                    .Sum(o => o.OnHandQty);
                row.OnHandByWarehouse[w] = Math.Round(baseQty / line.Pack, 4);
            }

            // The production warehouse's quantity is copied out on its own; it is 0 if that
            // warehouse was not in the list.
            row.ProductionWarehouseQty = row.OnHandByWarehouse.GetValueOrDefault(request.WarehouseId);
            result.Rows.Add(row);
        }

        return result;
    }

    // ------------------------------------------------------------------ //
    // Cross-activity hooks
    // ------------------------------------------------------------------ //

    private sealed class RequestState
    {
        /// <summary>
        /// The status is read as the stored integer and cast to the enum where it is checked.
        /// </summary>
        public int Status { get; set; }
        public int WarehouseId { get; set; }
        public int ItemToProduceId { get; set; }
        public string FullVchNo { get; set; } = "";
    }

    /// <summary>
    /// Reads only the fields needed for status and link checks, and locks the row until the
    /// caller's transaction ends. It returns null for an unknown id.
    /// </summary>
    private static Task<RequestState?> LockAsync(IDbConnection cn, IDbTransaction transaction, int id)
        => cn.QuerySingleOrDefaultAsync<RequestState>(
            "SELECT `Status`, `FullVchNo`, `WarehouseId`, `ItemToProduceId` FROM `TblAssemblyRequest` WHERE `Id` = @Id FOR UPDATE;",
            new { Id = id }, transaction);

    /// <summary>
    /// Whether the Assembly Request table exists. Where the migration has not been
    /// applied yet, no request exists to be updated.
    /// </summary>
    private static async Task<bool> TableExistsAsync(IDbConnection cn, IDbTransaction transaction)
        => await cn.ExecuteScalarAsync<int>("""
            SELECT COUNT(*) FROM information_schema.TABLES
            WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = 'TblAssemblyRequest';
            """, transaction: transaction) > 0;

    /// <summary>
    /// The request's status follows the assembly: an assembly in hand means In
    /// Production, a complete one means Produced.
    /// </summary>
    private static AssemblyRequestStatus StatusFor(BuildAssemblyStatus assemblyStatus)
        => assemblyStatus == BuildAssemblyStatus.Complete
            ? AssemblyRequestStatus.Produced
            : AssemblyRequestStatus.InProduction;

    /// <summary>
    /// Called once an assembly has been made from this request. The request must be
    /// Posted and must be for the same item made in the same warehouse — one request
    /// must never drive the wrong stock.
    /// </summary>
    public static async Task LinkNewAssemblyAsync(
        IDbConnection cn,
        IDbTransaction transaction,
        int requestId,
        BuildAssemblyMaster assembly,
        int userId)
    {
        // Unlike the other two hooks, linking throws when the table is absent, because a
        // conversion needs a request to exist.
        if (!await TableExistsAsync(cn, transaction))
            throw new InvalidOperationException(
                "Assembly requests are not set up for this company yet.");

        // The request row is locked so that two assemblies converted at the same time cannot both
        // see it as Posted.
        var request = await LockAsync(cn, transaction, requestId)
                      ?? throw new InvalidOperationException("The assembly request was not found.");

        // Only Posted can be converted. Linking moves the request to InProduction or Produced, so
        // a second conversion is refused until ReleaseAssemblyAsync sets it back to Posted.
        if (request.Status != (int)AssemblyRequestStatus.Posted)
            throw new InvalidOperationException(
                $"Assembly request {request.FullVchNo} is {(AssemblyRequestStatus)request.Status}; only a posted request can be converted.");

        if (request.ItemToProduceId != assembly.ItemToProduceId)
            throw new InvalidOperationException(
                "The assembly must produce the item of request " + request.FullVchNo + ".");

        if (request.WarehouseId != assembly.WarehouseId)
            throw new InvalidOperationException(
                "The assembly must be made in the production warehouse of request " + request.FullVchNo + ".");

        const string linkSql = """
            UPDATE `TblAssemblyRequest` SET `BuildAssemblyId` = @AssemblyId, `Status` = @Status, `UserIdModify` = @UserId WHERE `Id` = @Id;
            """;
        // The new status comes from the assembly: a Complete assembly makes the request Produced,
        // any other assembly status makes it InProduction.
        await cn.ExecuteAsync(linkSql, new { AssemblyId = assembly.Id, Status = (int)StatusFor(assembly.Status), UserId = userId, Id = requestId },
            transaction);

        await ActivityLogHelper.LogAsync(cn, transaction,
            RefType, requestId, "Converted",
            $"Converted to Build Assembly {assembly.FullVchNo} ({assembly.Status}).", userId);
    }

    /// <summary>
    /// Called after an assembly's status changes. Moves the linked request between
    /// InProduction and Produced to match, and logs when it becomes Produced. Does
    /// nothing when no request is attached.
    /// </summary>
    public static async Task SyncAssemblyStatusAsync(
        IDbConnection cn,
        IDbTransaction transaction,
        BuildAssemblyMaster assembly,
        int userId)
    {
        if (!await TableExistsAsync(cn, transaction)) return;

        // The request is found through its link to the assembly and locked. Without a link, for
        // example after a cancel, the method has nothing to update.
        var requestId = await cn.ExecuteScalarAsync<int?>("""
            SELECT `Id` FROM `TblAssemblyRequest` WHERE `BuildAssemblyId` = @AssemblyId FOR UPDATE;
            """, new { AssemblyId = assembly.Id }, transaction);

        if (requestId is null) return;

        // The request status is set from the assembly status alone, without checking the request's
        // current status.
        var status = StatusFor(assembly.Status);
        const string syncSql = "UPDATE `TblAssemblyRequest` SET `Status` = @Status WHERE `Id` = @Id;";
        await cn.ExecuteAsync(syncSql, new { Status = (int)status, Id = requestId },
            transaction);

        // Only the change to Produced is logged; going back to InProduction leaves no log entry
        // here.
        if (status == AssemblyRequestStatus.Produced)
            await ActivityLogHelper.LogAsync(cn, transaction,
                RefType, requestId.Value, "Produced",
                $"Produced by Build Assembly {assembly.FullVchNo}.", userId);
    }

    /// <summary>
    /// Called after an assembly has been taken out of service. The request goes back
    /// to Posted so it can be built again, and the link is cleared. With no linked
    /// request it does nothing.
    /// </summary>
    public static async Task ReleaseAssemblyAsync(
        IDbConnection cn,
        IDbTransaction transaction,
        int assemblyId,
        string action,
        int userId)
    {
        if (!await TableExistsAsync(cn, transaction)) return;

        // The same lookup as in SyncAssemblyStatusAsync: the request is found by its assembly id
        // and locked.
        var requestId = await cn.ExecuteScalarAsync<int?>("""
            SELECT `Id` FROM `TblAssemblyRequest` WHERE `BuildAssemblyId` = @AssemblyId FOR UPDATE;
            """, new { AssemblyId = assemblyId }, transaction);

        if (requestId is null) return;

        // Clearing the link and setting Posted lets LinkNewAssemblyAsync accept this request
        // again.
        const string releaseSql = """
            UPDATE `TblAssemblyRequest` SET `BuildAssemblyId` = NULL, `Status` = @Status WHERE `Id` = @Id;
            """;
        await cn.ExecuteAsync(releaseSql, new { Status = (int)AssemblyRequestStatus.Posted, Id = requestId },
            transaction);

        // The caller's action text is placed in the log message as given, describing what happened
        // to the assembly.
        await ActivityLogHelper.LogAsync(cn, transaction,
            RefType, requestId.Value, "Reopened",
            $"The assembly made from this request was {action}; the request is open again.", userId);
    }
}
