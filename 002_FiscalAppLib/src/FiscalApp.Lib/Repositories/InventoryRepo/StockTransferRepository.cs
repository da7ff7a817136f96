/*
 * Records stock transfers between warehouses in two stages: raising the transfer, which takes the
 * stock out of the source, and acceptance, which puts it into the destination. Adding and updating
 * both validate the header, check batch allocations, and write the header and detail lines. They
 * then post the stock-out ledger rows, check packing status, copy the posted cost back onto the
 * lines and post the source-side clearing journal, all in one transaction. Acceptance mirrors the
 * ledger rows and posts the destination journal. Cancellation reverses the stock and journal rows
 * of a transfer that has not been accepted. The remaining members read transfers back with branch
 * and warehouse names.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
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
/// Relies on the base class for rights checks, voucher numbering, preferences, item loading,
/// stock-out posting and journal posting, and adds the two-stage transfer flow on top.
/// </summary>
public class StockTransferRepository : ItemTransactionRepoBase, IStockTransferRepository
{
    /// <summary>
    /// Checks whether a user may act on a given branch and warehouse pair; source access is checked
    /// on add, update and cancel, and destination access on accept.
    /// </summary>
    private readonly IUserBranchAccessRepository _userAccessRepo;
    /// <summary>
    /// Linked inventory requests are marked converted when a transfer is raised from them and
    /// reopened when that transfer is cancelled.
    /// </summary>
    private readonly IInventoryRequestRepository _requestRepo;

    public StockTransferRepository(ITenantContext tenantContext, IUserBranchAccessRepository userAccessRepo,
        IInventoryRequestRepository requestRepo, IMasterRepository<Item> itemRepo, IMasterRepository<Unit> unitRepo)
        : base(tenantContext, itemRepo, unitRepo)
    {
        _userAccessRepo = userAccessRepo;
        _requestRepo = requestRepo;
    }

    /// <summary>
    /// Throws on the first failed rule. A transfer whose details all have Qty 0 fails the last
    /// check, even if it has lines. Warehouses are compared by Id alone, so two different branches
    /// cannot share one warehouse as source and destination.
    /// </summary>
    private static void Validate(StockTransferMaster model)
    {
        if (model.SourceBranchId <= 0 || model.SourceWarehouseId <= 0)
            throw new InvalidOperationException("Source branch and warehouse are required.");
        if (model.DestBranchId <= 0 || model.DestWarehouseId <= 0)
            throw new InvalidOperationException("Destination branch and warehouse are required.");
        if (model.SourceWarehouseId == model.DestWarehouseId)
            throw new InvalidOperationException("Source and destination warehouse cannot be the same.");
        if (model.Details == null || !model.Details.Any(d => d.Qty > 0.0m))
            throw new InvalidOperationException("At least one item line is required.");
    }

    /// <summary>
    /// Rights, header rules and source access are checked before any connection is opened, so a
    /// refused request never starts a transaction. Returns true when the database hands back a
    /// positive new header Id.
    /// </summary>
    public async Task<bool> AddAsync(StockTransferMaster model)
    {
        await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.StockTransfer, "stock transfers");

        Validate(model);

        var hasAccess = await _userAccessRepo.ValidateAccessAsync(model.UserIdAdd, model.SourceBranchId, model.SourceWarehouseId);
        if (!hasAccess)
            throw new InvalidOperationException("You do not have access to the selected source branch/warehouse.");

        using IDbConnection cn = DapperConnection();
        // The connection is opened here only if it is closed, because BeginTransaction needs an
        // open connection.
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // Destination warehouse must exist and be active.
            await StockPostingHelper.EnsureWarehousesActiveAsync(cn, transaction, model.DestWarehouseId);

            // Lines with zero or negative Qty are dropped here. They are never stored or posted,
            // and the rest are renumbered from 1.
            var activeLines = model.Details.Where(l => l.Qty > 0.0m).ToList();

            // Every batch-tracked line must be fully accounted for by its batch allocations.
            var autoBatch = (await GetPreferencesAsync())?.IsAutoBatchAllocation ?? false;
            // With auto batch allocation on, a line may carry fewer allocated units than its Qty,
            // but never more. With it off, the sum must match exactly. For example, Qty 10 with 7
            // allocated passes only when auto allocation is on, and 12 allocated always fails.
            foreach (var batchLine in activeLines.Where(l => l.TrackingMethod == InventoryTrackingMethod.BatchTracking))
            {
                var allocated = batchLine.BatchAllocations.Sum(a => a.Qty);
                if (autoBatch ? allocated > batchLine.Qty : allocated != batchLine.Qty)
                    throw new InvalidOperationException(
                        $"Batch allocation for '{batchLine.ItemName}' must exactly equal {batchLine.Qty:N2} (currently {allocated:N2}).");
            }

            // The voucher type is fixed before numbering, because AssignVoucherNoAsync numbers
            // within that type against TblStockTransfer.VchNo inside the same transaction.
            model.VchTypeId = 45;
            var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblStockTransfer", "VchNo");
            model.VchNo = vchNo;
            model.FullVchNo = fullVchNo;
            model.Status = StockTransferStatus.Initiated;

            const string insertHeaderSql = @"
INSERT INTO `TblStockTransfer`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `SourceBranchId`, `SourceWarehouseId`, `DestBranchId`, `DestWarehouseId`, `Status`, `Note`, `SourceRequestId`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @SourceBranchId, @SourceWarehouseId, @DestBranchId, @DestWarehouseId, @Status, @Note, @SourceRequestId, @UserIdAdd);
SELECT LAST_INSERT_ID();";

            // The statement ends with SELECT LAST_INSERT_ID(), so ExecuteScalarAsync returns the
            // new header Id from the same connection.
            var newId = await cn.ExecuteScalarAsync<int>(insertHeaderSql, new
            {
                model.VchTypeId, model.VchNo, model.FullVchNo, model.VchDateTime,
                model.SourceBranchId, model.SourceWarehouseId, model.DestBranchId, model.DestWarehouseId,
                Status = (int)model.Status, model.Note, model.SourceRequestId, model.UserIdAdd
            }, transaction);
            // The Id is set on the model so the journal posting and the activity log below can
            // reference the new header.
            model.Id = newId;

            // Preferences are read a second time here and passed to PostStockOutAsync.
            var preferences = await GetPreferencesAsync();
            var adapters = new List<StockPostingAdapterLine>();
            var lineNo = 1;
            foreach (var line in activeLines)
            {
                line.TransferId = newId;
                // LineNo counts only the kept lines, so stored line numbers have no gaps even if
                // zero-quantity lines sat between them.
                line.LineNo = lineNo++;

                const string insertDetailSql = @"
INSERT INTO `TblStockTransferDetail` (`TransferId`, `LineNo`, `ItemId`, `UnitId`, `Qty`, `CostPerUnit`, `Amount`)
VALUES (@TransferId, @LineNo, @ItemId, @UnitId, @Qty, @CostPerUnit, @Amount);
SELECT LAST_INSERT_ID();";
                // Cost is stored as zero at first, because the real value is only known after
                // PostStockOutAsync has written the ledger rows; ApplyPostedCostAsync fills it in
                // later.
                line.CostPerUnit = 0m; line.Amount = 0m; // recomputed from the posted ledger cost
                // The line object itself is the parameter source, and its new Id becomes the
                // detail Id that the adapter, the ledger rows and the cost lookup all key on.
                line.Id = await cn.ExecuteScalarAsync<int>(insertDetailSql, line, transaction);

                var fullItem = await GetFullItemForPostingAsync(cn, transaction, line.ItemId);
                // First throws if the line's UnitId is not among the item's units. The catch below
                // then rolls back everything written so far.
                var selectedUnit = fullItem.Units.First(u => u.UnitId == line.UnitId);

                adapters.Add(new StockPostingAdapterLine
                {
                    Id = line.Id,
                    LineNo = line.LineNo,
                    ItemId = line.ItemId,
                    ItemName = line.ItemName,
                    UnitId = line.UnitId,
                    Qty = line.Qty,
                    SelectedItem = fullItem,
                    SelectedUnit = selectedUnit,
                    BatchAllocations = line.BatchAllocations
                });
            }

            // Source physically leaves the moment the transfer is raised (not at accept) —
            // the warehouse is effectively in-transit until the destination confirms.
            await PostStockOutAsync(cn, transaction, model.SourceWarehouseId, model.VchDateTime, newId,
                "StockTransfer", adapters, preferences);

            // This must run after PostStockOutAsync, because it looks for packing-in-progress rows
            // among the ledger rows that call has just written.
            await EnsureUnpackedStockAllowedAsync(cn, transaction, newId, model.DestWarehouseId);
            // Fills Amount and CostPerUnit on activeLines. PostTransferJournalAsync needs those
            // amounts to size the journal.
            await ApplyPostedCostAsync(cn, transaction, newId, activeLines);
            // Only the source half of the journal is posted now. The destination half is posted in
            // AcceptAsync.
            await PostTransferJournalAsync(cn, transaction, model, activeLines, model.SourceBranchId, isSourceSide: true);

            // A SourceRequestId of zero or below is treated as no linked request.
            if (model.SourceRequestId.HasValue && model.SourceRequestId.Value > 0)
                await _requestRepo.MarkConvertedAsync(model.SourceRequestId.Value, newId, cn, transaction);

            await ActivityLogHelper.LogAsync(cn, transaction, "StockTransfer", newId, "Initiated",
                $"Stock Transfer {model.FullVchNo} initiated — {model.SourceWarehouseName} to {model.DestWarehouseName}.", model.UserIdAdd);

            // The transaction is committed only after the header, details, ledger rows, journal,
            // request link and log entry have all been written. Any exception before this point
            // rolls all of them back.
            transaction.Commit();
            return newId > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            // The caught exception is wrapped in a plain Exception that keeps its message and
            // carries the original as InnerException. Callers therefore see the base type, not
            // InvalidOperationException.
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Accepting moves the transfer from Initiated to Accepted. It posts the destination stock and
    /// the journal at today's date, not the voucher date.
    /// </summary>
    public async Task<bool> AcceptAsync(int id, int acceptedByUserId)
    {
        // Unlike AddAsync, this checks the separate accept activity with the Update right.
        await EnsureRightAsync(acceptedByUserId, AppActivity.StockTransferAccept, RightType.Update, "accept stock transfers");

        using IDbConnection cn = DapperConnection();
        // As in AddAsync, the connection is opened only if closed before the transaction begins.
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // Locks the header row inside the transaction, so two concurrent accepts or cancels of
            // one transfer are handled one at a time.
            const string lockSql = "SELECT `Status` FROM `TblStockTransfer` WHERE `Id` = @Id FOR UPDATE;";
            await cn.ExecuteScalarAsync<int?>(lockSql, new { Id = id }, transaction);
            // The full transfer, with details and batch allocations, is loaded through
            // GetByIdAsync. The status check below works on that loaded copy.
            var existing = await GetByIdAsync(id) ?? throw new InvalidOperationException("Stock Transfer not found.");
            // Only Initiated transfers can be accepted, so a second accept attempt fails here
            // before any posting.
            if (existing.Status != StockTransferStatus.Initiated)
                throw new InvalidOperationException("This transfer has already been accepted or cancelled.");

            // Accept is a write — the ACCEPTING user must hold the destination pair.
            var hasAccess = await _userAccessRepo.ValidateAccessAsync(acceptedByUserId, existing.DestBranchId, existing.DestWarehouseId);
            if (!hasAccess)
                throw new InvalidOperationException("You do not have access to the destination branch/warehouse.");

            // Destination warehouse must still be active at accept time (could have
            // been deactivated since the transfer was raised).
            await StockPostingHelper.EnsureWarehousesActiveAsync(cn, transaction, existing.DestWarehouseId);

            // The loaded preferences are not passed to any call below.
            var preferences = await GetPreferencesAsync();
            // The packing check runs again with atAccept set. The destination may have stopped
            // accepting unpacked stock since the transfer was raised, and the message then tells
            // the user to cancel and repack.
            await EnsureUnpackedStockAllowedAsync(cn, transaction, id, existing.DestWarehouseId, atAccept: true);

            // Mirror the source-out rows into dest-in at the same cost — the same value either side.
            await StockPostingHelper.MirrorRowsAsync(cn, transaction, "StockTransfer", id, "StockTransfer", id,
                DateTime.Today, true, StockFlow.Out, existing.DestWarehouseId);

            // Uses existing.Details, whose Amount values were written by ApplyPostedCostAsync when
            // the transfer was raised, so the inbound journal matches the outbound value.
            await PostTransferJournalAsync(cn, transaction, existing, existing.Details,
                existing.DestBranchId, isSourceSide: false);

            // The status is set after the stock and journal postings, so an acceptance that fails
            // part way leaves the transfer Initiated once rolled back.
            const string acceptSql = @"
UPDATE `TblStockTransfer` SET `Status` = @Status, `AcceptedByUserId` = @AcceptedByUserId, `AcceptedAt` = @AcceptedAt
WHERE `Id` = @Id;";

            // AcceptedAt is stored in UTC, while the postings above use the local DateTime.Today.
            var rows = await cn.ExecuteAsync(acceptSql,
                new { Status = (int)StockTransferStatus.Accepted, AcceptedByUserId = acceptedByUserId, AcceptedAt = DateTime.UtcNow, Id = id }, transaction);

            await ActivityLogHelper.LogAsync(cn, transaction, "StockTransfer", id, "Transferred",
                $"Stock Transfer {existing.FullVchNo} accepted at {existing.DestWarehouseName}.", acceptedByUserId);

            transaction.Commit();
            // Reports success by whether the status update touched a row.
            return rows > 0;
        }
        catch (Exception ex)
        {
            // As in AddAsync, the rollback undoes every posting of this acceptance and the error
            // is rethrown wrapped.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Refuses the transfer when stock still being packed has left the source warehouse
    /// and the destination warehouse does not accept unpacked stock.
    /// </summary>
    private static async Task EnsureUnpackedStockAllowedAsync(IDbConnection cn, IDbTransaction? transaction,
        int transferId, int destWarehouseId, bool atAccept = false)
    {
        // Flow -1 selects outbound rows for this transfer. DISTINCT with LIMIT 5 keeps the error
        // message short, listing at most five item and batch pairs.
        const string sql = @"
SELECT DISTINCT i.`ItemName`, sl.`BatchNumber`
FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
WHERE sl.`RefType` = 'StockTransfer' AND sl.`RefTrId` = @TransferId AND sl.`Flow` = -1 AND sl.`StockStatus` = @PackingInProgress
LIMIT 5;";

        var unpacked = (await cn.QueryAsync<(string ItemName, string? BatchNumber)>(sql,
            new { TransferId = transferId, PackingInProgress = (int)StockStatus.PackingInProgress }, transaction)).ToList();
        // If nothing left the source while still being packed, no warehouse lookup is needed.
        if (unpacked.Count == 0) return;

        // If the warehouse row is missing, QuerySingleOrDefaultAsync returns the default tuple, so
        // AllowUnpackedStock is false and the transfer is refused with an empty name.
        var dest = await cn.QuerySingleOrDefaultAsync<(string Name, bool AllowUnpackedStock)>(
            "SELECT `Name`, `AllowUnpackedStock` FROM `TblWarehouse` WHERE `Id` = @Id;",
            new { Id = destWarehouseId }, transaction);
        if (dest.AllowUnpackedStock) return;

        // Lines without a batch number show only the item name. Batched lines show the item
        // followed by its batch in brackets.
        var names = string.Join(", ", unpacked.Select(u =>
            string.IsNullOrEmpty(u.BatchNumber) ? u.ItemName : $"{u.ItemName} (batch {u.BatchNumber})"));
        // The two messages differ because at acceptance the stock has already left, so the user is
        // told to cancel and redo it. At initiation the user is told to pack it first.
        throw new InvalidOperationException(atAccept
            ? $"Not packed yet: {names}. {dest.Name} is not a packing warehouse, so it cannot receive unpacked stock. Cancel this transfer, pack the stock, then transfer it again."
            : $"Not packed yet: {names}. Pack it before sending it to {dest.Name}; only packing warehouses can receive unpacked stock.");
    }

    /// <summary>Writes the posted ledger cost back onto the detail lines.</summary>
    private async Task ApplyPostedCostAsync(IDbConnection cn, IDbTransaction? transaction, int transferId, List<StockTransferDetail> lines)
    {
        // The posted outbound value for each detail line is taken from the ledger, keyed by detail
        // Id.
        var costs = await StockPostingHelper.GetPostedValueByDetailAsync(
            cn, transaction, "StockTransfer", transferId, StockFlow.Out);

        foreach (var line in lines)
        {
            // A line with no posted value gets Amount 0 through GetValueOrDefault.
            line.Amount = costs.GetValueOrDefault(line.Id);
            // Cost per unit is rounded to four decimals and not used to recompute Amount. For
            // example, Amount 125.50 over Qty 3 gives 41.8333, while Amount stays 125.50.
            line.CostPerUnit = line.Qty > 0.0m ? Math.Round(line.Amount / line.Qty, 4) : 0.0m;

            const string sql = "UPDATE `TblStockTransferDetail` SET `CostPerUnit` = @CostPerUnit, `Amount` = @Amount WHERE `Id` = @Id;";
            // Each line is updated on its own row by Id, inside the caller's transaction.
            await cn.ExecuteAsync(sql, new { line.CostPerUnit, line.Amount, line.Id }, transaction);
        }
    }

    /// <summary>
    /// On transfer initiation the value moves from a branch Asset to Inter-Branch Clearing;
    /// on acceptance it moves from Inter-Branch Clearing into a branch Asset. The two
    /// postings together net exactly to zero, so both branches remain balanced.
    /// </summary>
    private async Task PostTransferJournalAsync(IDbConnection cn, IDbTransaction? transaction,
        StockTransferMaster model, List<StockTransferDetail> lines, int branchId, bool isSourceSide)
    {
        // The clearing account is read from the single preferences row with Id 1. If it is unset,
        // the whole posting fails and the caller rolls back.
        const string prefSql = "SELECT `AccIdInterBranchClearing` FROM `TblPreference` WHERE `Id` = 1;";
        var clearingAccId = await cn.ExecuteScalarAsync<int?>(prefSql, null, transaction);

        if (clearingAccId is null)
            throw new InvalidOperationException("Default Inter-Branch Clearing account is not configured in Preferences.");

        var journalRows = new List<JournalEntry>();
        // Amounts are grouped by asset account and item, so several lines of one item become one
        // journal row.
        var assetGroups = new Dictionary<(int AccId, int ItemId), decimal>();

        foreach (var line in lines)
        {
            const string accSql = "SELECT `AccIdAsset` FROM `TblItem` WHERE `ItemId` = @ItemId;";
            var accId = await cn.ExecuteScalarAsync<int?>(accSql, new { ItemId = line.ItemId }, transaction);
            // Items without an asset account are left out of the groups and also out of
            // totalValue, so the debit and credit sides still match. For example, lines of 50 and
            // 30 for one item on account 100, plus a line of 20 for an item with no account, give
            // one group of 80 and a total of 80.
            if (accId.HasValue)
            {
                var key = (accId.Value, line.ItemId);
                assetGroups[key] = assetGroups.GetValueOrDefault(key) + line.Amount;
            }
        }

        var totalValue = assetGroups.Values.Sum();

        // The source side debits clearing with the total and credits each asset group, dated with
        // the voucher date.
        if (isSourceSide)
        {
            journalRows.Add(new JournalEntry
            {
                TranDate = model.VchDateTime, AccId = clearingAccId.Value,
                DrAmount = totalValue, CrAmount = 0.0m,
                RefType = "StockTransfer", RefTrId = model.Id,
                Narration = $"Stock Transfer {model.FullVchNo} - Out",
                BranchId = branchId
            });

            foreach (var (key, amt) in assetGroups)
            {
                var (accId, itemId) = key;
                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime, AccId = accId,
                    DrAmount = 0.0m, CrAmount = amt,
                    RefType = "StockTransfer", RefTrId = model.Id,
                    Narration = $"Stock Transfer {model.FullVchNo} - Out",
                    BranchId = branchId, ItemId = itemId
                });
            }
        }
        else
        {
            // The destination side does the opposite: it debits each asset group and credits
            // clearing with the same total, dated today. The two halves net to zero on clearing.
            foreach (var (key, amt) in assetGroups)
            {
                var (accId, itemId) = key;
                journalRows.Add(new JournalEntry
                {
                    TranDate = DateTime.Today, AccId = accId,
                    DrAmount = amt, CrAmount = 0.0m,
                    RefType = "StockTransfer", RefTrId = model.Id,
                    Narration = $"Stock Transfer {model.FullVchNo} - In",
                    BranchId = branchId, ItemId = itemId
                });
            }

            journalRows.Add(new JournalEntry
            {
                TranDate = DateTime.Today, AccId = clearingAccId.Value,
                DrAmount = 0.0m, CrAmount = totalValue,
                RefType = "StockTransfer", RefTrId = model.Id,
                Narration = $"Stock Transfer {model.FullVchNo} - In",
                BranchId = branchId
            });
        }

        // The destination-side rows are posted with isReversal set, and the source-side rows
        // without it.
        await PostJournalEntriesAsync(cn, transaction, journalRows, isReversal: !isSourceSide);
    }

    /// <summary>
    /// Returns null if no header matches. The inner joins also give null when any referenced branch
    /// or warehouse row is missing.
    /// </summary>
    public async Task<StockTransferMaster?> GetByIdAsync(int id)
    {
        const string masterSql = @"
SELECT st.*, sb.`Name` AS SourceBranchName, sw.`Name` AS SourceWarehouseName,
       db.`Name` AS DestBranchName, dw.`Name` AS DestWarehouseName
FROM `TblStockTransfer` st
INNER JOIN `TblBranch` sb ON st.`SourceBranchId` = sb.`Id`
INNER JOIN `TblWarehouse` sw ON st.`SourceWarehouseId` = sw.`Id`
INNER JOIN `TblBranch` db ON st.`DestBranchId` = db.`Id`
INNER JOIN `TblWarehouse` dw ON st.`DestWarehouseId` = dw.`Id`
WHERE st.`Id` = @Id;";

        // These reads use the base class helpers rather than a caller's connection, so they take
        // no part in any open transaction.
        var master = await GetDataSingleAsync<StockTransferMaster>(masterSql, new { Id = id });
        if (master is null) return null;

        // The unit is left-joined, so a missing unit leaves UnitCode empty rather than dropping
        // the line. Lines come back in LineNo order.
        const string detailSql = @"
SELECT d.*, i.`ItemName`, i.`ItemCode`, i.`TrackingMethod`, u.`Code` AS UnitCode
FROM `TblStockTransferDetail` d
INNER JOIN `TblItem` i ON d.`ItemId` = i.`ItemId`
LEFT JOIN `TblUnits` u ON d.`UnitId` = u.`Id`
WHERE d.`TransferId` = @Id
ORDER BY d.`LineNo` ASC;";

        var details = await GetDataListAsync<StockTransferDetail>(detailSql, new { Id = id });
        master.Details = details.ToList();

        // Batch allocations per detail line, via TblStockLedger (batch tracking only)
        foreach (var detail in master.Details.Where(d => d.TrackingMethod == InventoryTrackingMethod.BatchTracking))
        {
            // Batch allocations are rebuilt from the outbound ledger rows of each detail line,
            // summed per batch and stock status. A batch split across two statuses therefore
            // yields two allocations.
            const string ledSql = @"
SELECT `BatchNumber`, `StockStatus`, SUM(`Qty`) AS Qty
FROM `TblStockLedger`
WHERE `RefType` = 'StockTransfer' AND `RefDtlId` = @DetailId AND `Flow` = -1
GROUP BY `BatchNumber`, `StockStatus`;";

            var allocations = await GetDataListAsync<BatchAllocation>(ledSql, new { DetailId = detail.Id });
            detail.BatchAllocations = allocations.ToList();
        }

        return master;
    }

    /// <summary>
    /// Returns every transfer, newest voucher date first, with no branch or status filter.
    /// </summary>
    public async Task<IEnumerable<StockTransferMaster>> GetAllAsync()
    {
        const string sql = @"
SELECT st.*, sb.`Name` AS SourceBranchName, sw.`Name` AS SourceWarehouseName,
       db.`Name` AS DestBranchName, dw.`Name` AS DestWarehouseName
FROM `TblStockTransfer` st
INNER JOIN `TblBranch` sb ON st.`SourceBranchId` = sb.`Id`
INNER JOIN `TblWarehouse` sw ON st.`SourceWarehouseId` = sw.`Id`
INNER JOIN `TblBranch` db ON st.`DestBranchId` = db.`Id`
INNER JOIN `TblWarehouse` dw ON st.`DestWarehouseId` = dw.`Id`
ORDER BY st.`VchDateTime` DESC;";

        return await GetDataListAsync<StockTransferMaster>(sql, null);
    }

    /// <summary>
    /// Restricts the list to branches the caller may see. Requested branches outside the accessible
    /// set are dropped.
    /// </summary>
    public async Task<IEnumerable<StockTransferMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
    {
        var branchIds = filter.BranchIds != null && filter.BranchIds.Any()
            ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
            : accessibleBranchIds;

        // An empty branch set returns an empty result without running the query. This covers both
        // no access and requested branches that are all outside the accessible set.
        if (!branchIds.Any()) return Enumerable.Empty<StockTransferMaster>();

        // Dapper expands IN @BranchIds into the list, and a transfer matches when either its
        // source or its destination branch is in the set. A null filter value turns that condition
        // off.
        var sql = @"
SELECT st.*, sb.`Name` AS SourceBranchName, sw.`Name` AS SourceWarehouseName,
       db.`Name` AS DestBranchName, dw.`Name` AS DestWarehouseName
FROM `TblStockTransfer` st
INNER JOIN `TblBranch` sb ON st.`SourceBranchId` = sb.`Id`
INNER JOIN `TblWarehouse` sw ON st.`SourceWarehouseId` = sw.`Id`
INNER JOIN `TblBranch` db ON st.`DestBranchId` = db.`Id`
INNER JOIN `TblWarehouse` dw ON st.`DestWarehouseId` = dw.`Id`
WHERE (st.`SourceBranchId` IN @BranchIds OR st.`DestBranchId` IN @BranchIds)
  AND (@FromDate IS NULL OR st.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR st.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR st.`Status` = @Status)
  AND (@SearchText IS NULL OR st.`FullVchNo` LIKE CONCAT('%', @SearchText, '%')
       OR sw.`Name` LIKE CONCAT('%', @SearchText, '%')
       OR dw.`Name` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY st.`VchNo` DESC";

        // LIMIT is appended only when a limit is given, so the statement is ended with or without
        // it.
        if (filter.Limit.HasValue)
            sql += " LIMIT @Limit;";
        else
            sql += ";";

        return await GetDataListAsync<StockTransferMaster>(sql, new
        {
            BranchIds = branchIds,
            FromDate = filter.FromDate,
            ToDate = filter.ToDate,
            Status = filter.Status,
            SearchText = filter.SearchText,
            Limit = filter.Limit
        });
    }

    /// <summary>
    /// Rewrites an Initiated transfer in place. The header is updated, all detail and stock ledger
    /// rows for it are deleted, and then lines, stock-out, cost and source journal are posted again
    /// as in AddAsync.
    /// </summary>
    public async Task<bool> UpdateAsync(StockTransferMaster model)
    {
        await EnsureModifyRightAsync(model.UserIdModify, AppActivity.StockTransfer, "TblStockTransfer", model.Id, "stock transfer");

        Validate(model);

        using IDbConnection cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            const string savedSql = "SELECT `Status` FROM `TblStockTransfer` WHERE `Id` = @Id FOR UPDATE;";
            // Locks the header row and takes its stored status. The status in the incoming model
            // is not used.
            var savedStatus = await cn.ExecuteScalarAsync<int?>(savedSql, new { model.Id }, transaction)
                ?? throw new InvalidOperationException("Stock Transfer not found.");
            // The stored status must be 1, which the message treats as the Initiated state;
            // anything else is refused.
            if (savedStatus != 1)
                throw new InvalidOperationException("Only Initiated transfers can be edited. This one has already been accepted or cancelled.");

            // Falls back to the adding user when no modifying user is set.
            var hasAccess = await _userAccessRepo.ValidateAccessAsync(model.UserIdModify ?? model.UserIdAdd, model.SourceBranchId, model.SourceWarehouseId);
            if (!hasAccess)
                throw new InvalidOperationException("You do not have access to the selected source branch/warehouse.");

            await StockPostingHelper.EnsureWarehousesActiveAsync(cn, transaction, model.DestWarehouseId);

            var activeLines = model.Details.Where(l => l.Qty > 0.0m).ToList();

            // The same batch allocation rule as in AddAsync applies to the replacement lines.
            var autoBatch = (await GetPreferencesAsync())?.IsAutoBatchAllocation ?? false;
            foreach (var batchLine in activeLines.Where(l => l.TrackingMethod == InventoryTrackingMethod.BatchTracking))
            {
                var allocated = batchLine.BatchAllocations.Sum(a => a.Qty);
                if (autoBatch ? allocated > batchLine.Qty : allocated != batchLine.Qty)
                    throw new InvalidOperationException(
                        $"Batch allocation for '{batchLine.ItemName}' must exactly equal {batchLine.Qty:N2} (currently {allocated:N2}).");
            }

            // VchNo, FullVchNo, VchTypeId, Status and SourceRequestId are not changed by an edit.
            const string updateSql = @"
UPDATE `TblStockTransfer` SET
    `VchDateTime` = @VchDateTime, `SourceBranchId` = @SourceBranchId, `SourceWarehouseId` = @SourceWarehouseId,
    `DestBranchId` = @DestBranchId, `DestWarehouseId` = @DestWarehouseId, `Note` = @Note, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

            var rows = await cn.ExecuteAsync(updateSql, new
            {
                model.VchDateTime, model.SourceBranchId, model.SourceWarehouseId,
                model.DestBranchId, model.DestWarehouseId, model.Note, model.UserIdModify, model.Id
            }, transaction);

            // Old detail rows are removed and reinserted below, so every line gets a new detail
            // Id.
            const string deleteDetailsSql = "DELETE FROM `TblStockTransferDetail` WHERE `TransferId` = @Id;";
            await cn.ExecuteAsync(deleteDetailsSql, new { model.Id }, transaction);

            // Runs before the ledger delete, so an edit in a closed stock period is refused before
            // any stock rows are removed.
            await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "StockTransfer", model.Id, "changed");

            // Every ledger row of this transfer is removed here, so PostStockOutAsync below starts
            // from nothing.
            const string deleteLedgerSql = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'StockTransfer' AND `RefTrId` = @Id;";
            await cn.ExecuteAsync(deleteLedgerSql, new { model.Id }, transaction);

            var preferences = await GetPreferencesAsync();
            var adapters = new List<StockPostingAdapterLine>();
            var lineNo = 1;
            foreach (var line in activeLines)
            {
                line.TransferId = model.Id;
                line.LineNo = lineNo++;

                const string insertDetailSql = @"
INSERT INTO `TblStockTransferDetail` (`TransferId`, `LineNo`, `ItemId`, `UnitId`, `Qty`, `CostPerUnit`, `Amount`)
VALUES (@TransferId, @LineNo, @ItemId, @UnitId, @Qty, @CostPerUnit, @Amount);
SELECT LAST_INSERT_ID();";
                // As in AddAsync, cost starts at zero until ApplyPostedCostAsync reads the
                // reposted ledger value.
                line.CostPerUnit = 0m; line.Amount = 0m;
                line.Id = await cn.ExecuteScalarAsync<int>(insertDetailSql, line, transaction);

                var fullItem = await GetFullItemForPostingAsync(cn, transaction, line.ItemId);
                var selectedUnit = fullItem.Units.First(u => u.UnitId == line.UnitId);

                adapters.Add(new StockPostingAdapterLine
                {
                    Id = line.Id, LineNo = line.LineNo, ItemId = line.ItemId, ItemName = line.ItemName,
                    UnitId = line.UnitId, Qty = line.Qty, SelectedItem = fullItem, SelectedUnit = selectedUnit,
                    BatchAllocations = line.BatchAllocations
                });
            }

            await PostStockOutAsync(cn, transaction, model.SourceWarehouseId, model.VchDateTime, model.Id,
                "StockTransfer", adapters, preferences);

            // These three steps follow the same order as in AddAsync, for the same reason: each
            // needs the ledger rows or amounts produced by the step before.
            await EnsureUnpackedStockAllowedAsync(cn, transaction, model.Id, model.DestWarehouseId);
            await ApplyPostedCostAsync(cn, transaction, model.Id, activeLines);
            await PostTransferJournalAsync(cn, transaction, model, activeLines, model.SourceBranchId, isSourceSide: true);

            await ActivityLogHelper.LogAsync(cn, transaction, "StockTransfer", model.Id, "Modified",
                $"Stock Transfer {model.FullVchNo} was corrected while still pending acceptance.",
                model.UserIdModify ?? model.UserIdAdd);

            transaction.Commit();
            // Success is judged by the header update alone.
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Cancelling reverses the source stock and journal of an unaccepted transfer and records the
    /// reason. It also reopens the linked request, if there is one.
    /// </summary>
    public async Task<bool> CancelAsync(int id, string reason, int userId)
    {
        await EnsureCancelRightAsync(userId, AppActivity.StockTransfer, "stock transfers");

        using IDbConnection cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            const string lockSql = "SELECT `Status` FROM `TblStockTransfer` WHERE `Id` = @Id FOR UPDATE;";
            // The row lock is taken first, then the transfer is reloaded and checked.
            await cn.ExecuteScalarAsync<int?>(lockSql, new { Id = id }, transaction);
            var existing = await GetByIdAsync(id) ?? throw new InvalidOperationException("Stock Transfer not found.");

            // Cancelling needs access to the source pair, the side that raised the transfer.
            var hasAccess = await _userAccessRepo.ValidateAccessAsync(userId, existing.SourceBranchId, existing.SourceWarehouseId);
            if (!hasAccess)
                throw new InvalidOperationException("You do not have access to the source branch/warehouse.");

            // Only Initiated transfers get past these two checks.
            if (existing.Status == StockTransferStatus.Cancelled)
                throw new InvalidOperationException("Already cancelled.");

            if (existing.Status == StockTransferStatus.Accepted)
                throw new InvalidOperationException("Cannot cancel a transfer that has already been accepted. Contact the destination to reverse it separately.");

            var preferences = await GetPreferencesAsync();
            // The outbound rows are mirrored under the StockTransferCancel reference dated today.
            // The negative-stock preference is passed, defaulting to false when preferences are
            // missing.
            await StockPostingHelper.MirrorRowsAsync(cn, transaction, "StockTransfer", id, "StockTransferCancel", id,
                DateTime.Today, preferences?.AllowNegativeStock ?? false, StockFlow.Out);

            // Reverses the StockTransfer journal of this transfer, dated today, with a narration
            // naming the voucher.
            await CancelJournalAsync(cn, transaction, "StockTransfer", id, DateTime.Today,
                $"Reversal of {existing.FullVchNo} - Cancelled");

            const string cancelSql = @"UPDATE `TblStockTransfer` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
            var rows = await cn.ExecuteAsync(cancelSql,
                new { Status = (int)StockTransferStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

            await ActivityLogHelper.LogAsync(cn, transaction, "StockTransfer", id, "Cancelled", $"Cancelled. Reason: {reason}", userId);

            // The request is reopened inside the same transaction, so a failure there also undoes
            // the cancellation.
            if (existing.SourceRequestId.HasValue && existing.SourceRequestId.Value > 0)
                await _requestRepo.ReopenAsync(existing.SourceRequestId.Value, id, userId, cn, transaction);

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
    /// Lists transfers leaving one warehouse. The text search covers the voucher number and the
    /// destination warehouse name only.
    /// </summary>
    public async Task<IEnumerable<StockTransferMaster>> GetBySourceWarehouseAsync(int warehouseId, TransactionListFilter filter)
    {
        var sql = @"
SELECT st.*, sb.`Name` AS SourceBranchName, sw.`Name` AS SourceWarehouseName,
       db.`Name` AS DestBranchName, dw.`Name` AS DestWarehouseName
FROM `TblStockTransfer` st
INNER JOIN `TblBranch` sb ON st.`SourceBranchId` = sb.`Id`
INNER JOIN `TblWarehouse` sw ON st.`SourceWarehouseId` = sw.`Id`
INNER JOIN `TblBranch` db ON st.`DestBranchId` = db.`Id`
INNER JOIN `TblWarehouse` dw ON st.`DestWarehouseId` = dw.`Id`
WHERE st.`SourceWarehouseId` = @WarehouseId
  AND (@FromDate IS NULL OR st.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR st.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR st.`Status` = @Status)
  AND (@SearchText IS NULL OR st.`FullVchNo` LIKE CONCAT('%', @SearchText, '%')
       OR dw.`Name` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY st.`VchNo` DESC" + (filter.Limit.HasValue ? " LIMIT @Limit;" : ";");

        return await GetDataListAsync<StockTransferMaster>(sql, new
        {
            WarehouseId = warehouseId, FromDate = filter.FromDate, ToDate = filter.ToDate,
            Status = filter.Status, SearchText = filter.SearchText, Limit = filter.Limit
        });
    }

    /// <summary>
    /// Lists transfers arriving at one warehouse. The text search covers the voucher number and the
    /// source warehouse name.
    /// </summary>
    public async Task<IEnumerable<StockTransferMaster>> GetByDestWarehouseAsync(int warehouseId, TransactionListFilter filter)
    {
        var sql = @"
SELECT st.*, sb.`Name` AS SourceBranchName, sw.`Name` AS SourceWarehouseName,
       db.`Name` AS DestBranchName, dw.`Name` AS DestWarehouseName
FROM `TblStockTransfer` st
INNER JOIN `TblBranch` sb ON st.`SourceBranchId` = sb.`Id`
INNER JOIN `TblWarehouse` sw ON st.`SourceWarehouseId` = sw.`Id`
INNER JOIN `TblBranch` db ON st.`DestBranchId` = db.`Id`
INNER JOIN `TblWarehouse` dw ON st.`DestWarehouseId` = dw.`Id`
WHERE st.`DestWarehouseId` = @WarehouseId
  AND (@FromDate IS NULL OR st.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR st.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR st.`Status` = @Status)
  AND (@SearchText IS NULL OR st.`FullVchNo` LIKE CONCAT('%', @SearchText, '%')
       OR sw.`Name` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY st.`VchNo` DESC" + (filter.Limit.HasValue ? " LIMIT @Limit;" : ";");

        return await GetDataListAsync<StockTransferMaster>(sql, new
        {
            WarehouseId = warehouseId, FromDate = filter.FromDate, ToDate = filter.ToDate,
            Status = filter.Status, SearchText = filter.SearchText, Limit = filter.Limit
        });
    }
}
