/*
 * Reports and records which goods have physically left a warehouse against sale documents, by
 * comparing stock-ledger outflow with dispatch entries. The list and single-document reads each
 * load required quantities from TblStockLedger and dispatched sums from TblDispatchEntry, merge
 * them per line key in MergeLines, derive a status in BuildDocumentRow, then fill voucher, branch,
 * party and warehouse names in FillHeadersAsync. DispatchAsync and UndoAsync only insert
 * TblDispatchEntry rows inside a transaction: positive rows for a dispatch, negative rows linked
 * by ReversedEntryId for an undo, each logged through ActivityLogHelper. Every public method first
 * checks the user's right and calls GetSettingsAsync, which throws while the feature is off in
 * preferences.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo;

/// <summary>
/// The Dispatch Center. Dispatch <b>records what physically left a warehouse</b>; it
/// deliberately does not move stock. The sale already subtracted it when the invoice /
/// delivery note / vendor credit was authorised, so every number here is derived, never
/// stored as truth:
///
/// <code>
/// required   = SUM(TblStockLedger.BaseQty)   WHERE Flow = -1 AND RefDtlId IS NOT NULL
/// dispatched = SUM(TblDispatchEntry.BaseQty) (a later undo is a negative entry)
/// remaining  = required − dispatched
/// status     = none dispatched → Pending · some → Partially Dispatched ·
///              all → Dispatched · over-dispatched → Over-dispatched
/// </code>
///
/// The ledger is the only thing keyed by <c>RefDtlId</c>, so it is the source of which
/// lines are physical goods; lines without ledger outflow simply do not appear here.
/// Reversing a sale removes its ledger rows, so its dispatched lines are then reported
/// with nothing required.
/// </summary>
public class DispatchRepository : RepoBase, IDispatchRepository
{
    /// <summary>
    /// Supplies the accessible warehouse ids used by the two read methods, and validates a branch
    /// and warehouse pair for dispatch and undo.
    /// </summary>
    private readonly IUserBranchAccessRepository _userAccessRepo;

    /// <summary>
    /// Slack used in every quantity comparison, because base quantities are rounded to four places;
    /// for example, required 2.0000 against dispatched 1.99996 passes 1.99996 &gt;= 2 - 0.00005 and
    /// counts as fully dispatched.
    /// </summary>
    private const decimal QtyTolerance = 0.00005m;

    /// <summary>The source document tables the dispatch is joined to.</summary>
    private static readonly Dictionary<string, (string Master, string Detail, string DetailFk, string PartyFk)> DocTables = new()
    {
        ["Invoice"]      = ("TblInvoiceMaster",      "TblInvoiceDetail",      "InvoiceId",      "CustomerId"),
        ["DeliveryNote"] = ("TblDeliveryNoteMaster", "TblDeliveryNoteDetail", "DeliveryNoteId", "CustomerId"),
        ["VendorCredit"] = ("TblVendorCreditMaster", "TblVendorCreditDetail", "VendorCreditId", "VendorId"),
    };

    public DispatchRepository(ITenantContext tenantContext, IUserBranchAccessRepository userAccessRepo)
        : base(tenantContext)
    {
        _userAccessRepo = userAccessRepo;
    }

    /// <summary>
    /// Builds the list in four passes: required per line from the ledger, dispatched per line for
    /// those documents, dispatches left over from reversed sales, then one row per document and
    /// warehouse, filtered by status and voucher date.
    /// </summary>
    public async Task<List<DispatchDocumentRow>> GetListAsync(DispatchListFilter filter, int userId)
    {
        await EnsureRightAsync(userId, AppActivity.DispatchCenter, RightType.View, "view the Dispatch Center");
        // startDate is the preference cut-off, or today when none is set; refTypes holds only the
        // document types enabled in preferences.
        var (startDate, refTypes) = await GetSettingsAsync();

        // A RefType filter can only narrow the enabled types, so asking for a disabled type ends
        // in an empty list.
        if (!string.IsNullOrEmpty(filter.RefType))
            refTypes = refTypes.Where(r => r == filter.RefType).ToList();
        var warehouseIds = await _userAccessRepo.GetAccessibleWarehouseIdsAsync(userId);
        // A WarehouseId outside the user's accessible set likewise yields nothing; null or zero
        // means every accessible warehouse.
        if (filter.WarehouseId.HasValue && filter.WarehouseId.Value > 0)
            warehouseIds = warehouseIds.Where(w => w == filter.WarehouseId.Value).ToList();
        // With no type or no warehouse left there is nothing to query, so an empty list is
        // returned instead of running the SQL.
        if (!refTypes.Any() || !warehouseIds.Any()) return new List<DispatchDocumentRow>();

        // Documents dated before the cut-off are out of range by definition, so their
        // lines are not loaded.
        var fromDate = filter.FromDate?.Date is { } f && f > startDate ? f.Date : startDate;
        // ToDate covers its whole day: a ToDate of the 10th becomes an exclusive bound of midnight
        // on the 11th, so rows stamped at any time on the 10th still match.
        DateTime? toDateExclusive = filter.ToDate?.Date.AddDays(1);

        using var cn = DapperConnection();
        // BatchNumber is part of the grouping, so one detail line sold from two batches becomes
        // two separate lines. The date range here applies to the ledger's TranDate; the voucher
        // date is filtered again after the headers are loaded.
        SqlQuery = @"
SELECT sl.`RefType`, sl.`RefTrId`, sl.`RefDtlId`, sl.`WarehouseId`, sl.`BatchNumber`, SUM(sl.`BaseQty`) AS BaseQty
FROM `TblStockLedger` sl
WHERE sl.`Flow` = -1 AND sl.`RefDtlId` IS NOT NULL
  AND sl.`RefType` IN @RefTypes AND sl.`WarehouseId` IN @WarehouseIds
  AND sl.`TranDate` >= @FromDate AND (@ToDate IS NULL OR sl.`TranDate` < @ToDate)
GROUP BY sl.`RefType`, sl.`RefTrId`, sl.`RefDtlId`, sl.`WarehouseId`, sl.`BatchNumber`;";
        var required = (await cn.QueryAsync<KeyQtyRow>(SqlQuery, new
        {
            RefTypes = refTypes, WarehouseIds = warehouseIds, FromDate = fromDate, ToDate = toDateExclusive,
        })).ToList();

        var dispatched = new List<KeyQtyRow>();
        // Dispatch sums are fetched once per document type, so each RefTrId list is matched only
        // against its own type. There is no date filter: every dispatch of a loaded document
        // counts, whenever it was posted.
        foreach (var grp in required.GroupBy(r => r.RefType))
        {
            SqlQuery = @"
SELECT `RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, `BatchNumber`, SUM(`BaseQty`) AS BaseQty, MAX(`CreatedAt`) AS LastAt
FROM `TblDispatchEntry`
WHERE `RefType` = @RefType AND `RefTrId` IN @RefTrIds AND `WarehouseId` IN @WarehouseIds
GROUP BY `RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, `BatchNumber`;";
            dispatched.AddRange(await cn.QueryAsync<KeyQtyRow>(SqlQuery, new
            {
                RefType = grp.Key,
                RefTrIds = grp.Select(r => r.RefTrId).Distinct().ToList(),
                WarehouseIds = warehouseIds,
            }));
        }

        // Leftover lines have zero required and, when their net dispatch is positive, come out
        // Over-dispatched, so this query runs only when that status could be shown. It has no date
        // filter, so such lines from any date are loaded.
        if (filter.Status is null or DispatchStatus.OverDispatched)
        {
            // Reversed sales lose their ledger rows, so their dispatched lines would never
            // be joined above. Find the orphans to report them; they must carry a net
            // dispatch, otherwise a fully undone line would still be listed.
            SqlQuery = @"
SELECT de.`RefType`, de.`RefTrId`, de.`RefDtlId`, de.`WarehouseId`, de.`BatchNumber`, SUM(de.`BaseQty`) AS BaseQty, MAX(de.`CreatedAt`) AS LastAt
FROM `TblDispatchEntry` de
WHERE de.`RefType` IN @RefTypes AND de.`WarehouseId` IN @WarehouseIds
  AND NOT EXISTS (
      SELECT 1 FROM `TblStockLedger` sl
      WHERE sl.`RefType` = de.`RefType` AND sl.`RefTrId` = de.`RefTrId` AND sl.`RefDtlId` = de.`RefDtlId`
        AND sl.`WarehouseId` = de.`WarehouseId` AND sl.`BatchNumber` <=> de.`BatchNumber` AND sl.`Flow` = -1)
GROUP BY de.`RefType`, de.`RefTrId`, de.`RefDtlId`, de.`WarehouseId`, de.`BatchNumber`
HAVING SUM(de.`BaseQty`) <> 0;";
            dispatched.AddRange(await cn.QueryAsync<KeyQtyRow>(SqlQuery, new { RefTypes = refTypes, WarehouseIds = warehouseIds }));
        }

        // Merge the two per-line sums into one row per line.
        var lines = MergeLines(required, dispatched);

        // One header per document.
        var documents = lines
            .GroupBy(l => (l.Key.RefType, l.Key.RefTrId, l.Key.WarehouseId))
            .Select(g => BuildDocumentRow(g.Key.RefType, g.Key.RefTrId, g.Key.WarehouseId, g.ToList()))
            .Where(d => filter.Status is { } s ? d.Status == s : !filter.OpenOnly || d.Status != DispatchStatus.Dispatched)
            .ToList();
        // The status filter above keeps only the requested status; without one, OpenOnly drops
        // fully dispatched documents and keeps Pending, Partially Dispatched and Over-dispatched
        // ones.
        if (documents.Count == 0) return documents;

        // This must run before the date filter below, because VchDateTime is only set here. A
        // document whose master row is not found keeps the default VchDateTime, so any FromDate
        // drops it unless it is over-dispatched.
        await FillHeadersAsync(cn, documents);

        // Header date range; an over-dispatched row may fall outside it and stays in.
        documents = documents.Where(d =>
            (filter.FromDate is null || d.VchDateTime >= filter.FromDate.Value.Date) &&
            (toDateExclusive is null || d.VchDateTime < toDateExclusive.Value) ||
            d.Status == DispatchStatus.OverDispatched).ToList();

        // An open-only list without a status filter is sorted oldest first; every other list is
        // sorted newest first. RefTrId breaks ties between equal voucher times.
        return (filter.OpenOnly && filter.Status is null
            ? documents.OrderBy(d => d.VchDateTime).ThenBy(d => d.RefTrId).ToList()
            : documents.OrderByDescending(d => d.VchDateTime).ThenByDescending(d => d.RefTrId).ToList());
    }

    /// <summary>
    /// Loads one document in one warehouse with its lines, names and audit history, or returns null
    /// when it has neither required quantity nor net dispatch. Unlike the list, no start date or
    /// enabled-type filter is applied; the type only has to be a key of DocTables.
    /// </summary>
    public async Task<DispatchDocumentRow?> GetDocumentAsync(string refType, int refTrId, int warehouseId, int userId)
    {
        await EnsureRightAsync(userId, AppActivity.DispatchCenter, RightType.View, "view the Dispatch Center");
        // Called only for its throw when the Dispatch Center is off; the returned cut-off and
        // types are discarded.
        await GetSettingsAsync();
        if (!DocTables.TryGetValue(refType, out var tables))
            throw new InvalidOperationException("This document type is not handled by the Dispatch Center.");
        if (!(await _userAccessRepo.GetAccessibleWarehouseIdsAsync(userId)).Contains(warehouseId))
            throw new UnauthorizedAccessException("You do not have access to this warehouse.");

        using var cn = DapperConnection();
        var args = new { RefType = refType, RefTrId = refTrId, WarehouseId = warehouseId };

        // When several ledger rows share a line key, the MAX and MIN aggregates pick one unit and
        // pack, the lowest maker's batch and the earliest expiry.
        SqlQuery = @"
SELECT sl.`RefType`, sl.`RefTrId`, sl.`RefDtlId`, sl.`WarehouseId`, sl.`BatchNumber`, sl.`ItemId`,
       MAX(sl.`UnitId`) AS UnitId, MAX(sl.`Pack`) AS Pack, SUM(sl.`BaseQty`) AS BaseQty,
       MIN(sl.`ManBatchNumber`) AS ManBatchNumber, MIN(sl.`ExpiryDate`) AS ExpiryDate
FROM `TblStockLedger` sl
WHERE sl.`RefType` = @RefType AND sl.`RefTrId` = @RefTrId AND sl.`WarehouseId` = @WarehouseId
  AND sl.`Flow` = -1 AND sl.`RefDtlId` IS NOT NULL
GROUP BY sl.`RefType`, sl.`RefTrId`, sl.`RefDtlId`, sl.`WarehouseId`, sl.`BatchNumber`, sl.`ItemId`;";
        var required = (await cn.QueryAsync<KeyQtyRow>(SqlQuery, args)).ToList();

        // Dispatch rows carry their own ItemId, UnitId and Pack, so a line whose sale was reversed
        // still has an item and a unit to show.
        SqlQuery = @"
SELECT `RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, `BatchNumber`, MAX(`ItemId`) AS ItemId,
       MAX(`UnitId`) AS UnitId, MAX(`Pack`) AS Pack, SUM(`BaseQty`) AS BaseQty, MAX(`CreatedAt`) AS LastAt
FROM `TblDispatchEntry`
WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId AND `WarehouseId` = @WarehouseId
GROUP BY `RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, `BatchNumber`;";
        var dispatched = (await cn.QueryAsync<KeyQtyRow>(SqlQuery, args)).ToList();

        var lines = MergeLines(required, dispatched);
        // MergeLines drops lines with no required quantity and no net dispatch, so a reversed sale
        // whose dispatches were all undone returns null.
        if (!lines.Any()) return null;

        var doc = BuildDocumentRow(refType, refTrId, warehouseId, lines);
        await FillHeadersAsync(cn, new List<DispatchDocumentRow> { doc });

        var itemIds = lines.Select(l => l.Row.ItemId).Distinct().ToList();
        var unitIds = lines.Select(l => l.Row.UnitId).Distinct().ToList();
        var items = (await cn.QueryAsync<(int ItemId, string ItemCode, string ItemName)>(
            "SELECT `ItemId`, `ItemCode`, `ItemName` FROM `TblItem` WHERE `ItemId` IN @Ids;",
            new { Ids = itemIds })).ToDictionary(i => i.ItemId);
        var units = (await cn.QueryAsync<(int Id, string Name)>(
            "SELECT `Id`, `Name` FROM `TblUnits` WHERE `Id` IN @Ids;", new { Ids = unitIds })).ToDictionary(u => u.Id);
        // Table and column names come from the DocTables entry matched above; only RefTrId is a
        // parameter. A detail Id missing from the detail table gets LineNo 0, which sorts last
        // below.
        var lineNos = (await cn.QueryAsync<(int Id, int LineNo)>(
            $"SELECT `Id`, `LineNo` FROM `{tables.Detail}` WHERE `{tables.DetailFk}` = @RefTrId;", new { RefTrId = refTrId }))
            .ToDictionary(d => d.Id, d => d.LineNo);

        // A pack of zero or less is shown as 1, the same substitution DispatchAsync makes before
        // converting to base units. Unmatched item or unit ids leave their names null.
        doc.Lines = lines.Select(l => new DispatchLineRow
        {
            RefDtlId = l.Key.RefDtlId,
            LineNo = lineNos.TryGetValue(l.Key.RefDtlId, out var no) ? no : 0,
            ItemId = l.Row.ItemId,
            ItemCode = items.TryGetValue(l.Row.ItemId, out var it) ? it.ItemCode : null,
            ItemName = items.TryGetValue(l.Row.ItemId, out var it2) ? it2.ItemName : null,
            BatchNumber = l.Key.BatchNumber,
            ManBatchNumber = l.Row.ManBatchNumber,
            ExpiryDate = l.Row.ExpiryDate,
            UnitId = l.Row.UnitId,
            UnitName = units.TryGetValue(l.Row.UnitId, out var u) ? u.Name : null,
            Pack = l.Row.Pack > 0 ? l.Row.Pack : 1,
            RequiredBaseQty = l.RequiredBaseQty,
            DispatchedBaseQty = l.DispatchedBaseQty,
        })
        // Document order: the detail row's own LineNo, then expiry, then batch.
        .OrderBy(l => l.LineNo == 0 ? int.MaxValue : l.LineNo)
        .ThenBy(l => l.ExpiryDate ?? DateTime.MaxValue)
        .ThenBy(l => l.BatchNumber)
        .ToList();

        // Audit trail, newest first.
        SqlQuery = @"
SELECT de.`Id`, de.`RefDtlId`, i.`ItemName`, de.`BatchNumber`, u.`Name` AS UnitName, de.`Qty`, de.`ReversedEntryId`,
       de.`Note`, au.`Name` AS UserName, de.`CreatedAt`,
       COALESCE((SELECT -SUM(r.`Qty`) FROM `TblDispatchEntry` r WHERE r.`ReversedEntryId` = de.`Id`), 0) AS UndoneQty
FROM `TblDispatchEntry` de
INNER JOIN `TblItem` i ON i.`ItemId` = de.`ItemId`
LEFT JOIN `TblUnits` u ON u.`Id` = de.`UnitId`
LEFT JOIN `TblAppUser` au ON au.`Id` = de.`UserId`
WHERE de.`RefType` = @RefType AND de.`RefTrId` = @RefTrId AND de.`WarehouseId` = @WarehouseId
ORDER BY de.`CreatedAt` DESC, de.`Id` DESC;";
        // UndoneQty is the negated sum of the undo rows that point at an entry; for example, a
        // dispatch of 5 with undos of -2 and -1 shows 3. The inner join to TblItem leaves out
        // entries whose item row is missing.
        doc.History = (await cn.QueryAsync<DispatchHistoryRow>(SqlQuery, args)).ToList();

        return doc;
    }

    /// <summary>
    /// Records quantities, in each line's sales unit, that leave one warehouse for one document.
    /// They are converted to base units with the ledger line's Pack, and either every line commits
    /// or none does.
    /// </summary>
    public async Task<bool> DispatchAsync(DispatchRequest request)
    {
        await EnsureRightAsync(request.UserId, AppActivity.DispatchCenter, RightType.Add, "dispatch items");
        var (_, refTypes) = await GetSettingsAsync();
        // The type must be known to DocTables and enabled in preferences; the start date is not
        // checked here.
        if (!DocTables.ContainsKey(request.RefType) || !refTypes.Contains(request.RefType))
            throw new InvalidOperationException("Dispatch is not enabled for this document type.");

        // A line posts once even if the screen asked twice for the same line + batch.
        var requestLines = request.Lines.Where(l => l.Qty > 0).GroupBy(l => (l.RefDtlId, Batch: string.IsNullOrEmpty(l.BatchNumber) ? null : l.BatchNumber))
            .Select(g => (RefDtlId: g.Key.RefDtlId, BatchNumber: g.Key.Batch, Qty: g.Sum(l => l.Qty))).ToList();
        // Lines with zero or negative quantity are ignored. Example: requests of 2 and 3 for
        // detail 7, one with batch "" and one with null, merge into a single line of 5, because an
        // empty batch becomes null.
        if (!requestLines.Any()) throw new InvalidOperationException("Enter a quantity to dispatch on at least one line.");

        await EnsureWarehouseAccessAsync(request.UserId, request.WarehouseId);

        using var cn = DapperConnection();
        // BeginTransaction needs an open connection, so a closed one is opened first.
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // Serialise on the document so two people cannot over-dispatch the same line.
            SqlQuery = @"
SELECT `Id` FROM `TblStockLedger`
WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId AND `WarehouseId` = @WarehouseId AND `Flow` = -1
FOR UPDATE;";
            // The result is discarded. The statement takes row locks on every outflow row of the
            // document in this warehouse, so a concurrent dispatch of the same document waits
            // until this transaction commits or rolls back.
            await cn.ExecuteAsync(SqlQuery, new { request.RefType, request.RefTrId, request.WarehouseId }, transaction);

            int lineCount = 0;
            // lineCount counts the entries inserted, for the activity log text.
            foreach (var (refDtlId, batchNumber, qty) in requestLines)
            {
                var keyArgs = new { request.RefType, request.RefTrId, RefDtlId = refDtlId, request.WarehouseId, BatchNumber = batchNumber };
                // <=> is MySQL's null-safe equality, so a null batch matches ledger rows whose
                // batch is null. Grouping by ItemId can return several rows; QueryFirstOrDefault
                // takes the first.
                SqlQuery = @"
SELECT sl.`ItemId`, MAX(sl.`UnitId`) AS UnitId, MAX(sl.`Pack`) AS Pack, SUM(sl.`BaseQty`) AS BaseQty, MAX(i.`ItemName`) AS ItemName
FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
WHERE sl.`RefType` = @RefType AND sl.`RefTrId` = @RefTrId AND sl.`RefDtlId` = @RefDtlId
  AND sl.`WarehouseId` = @WarehouseId AND sl.`BatchNumber` <=> @BatchNumber AND sl.`Flow` = -1
GROUP BY sl.`ItemId`;";
                // No row means the line has no outflow in this warehouse any more, for example
                // because the sale was changed or reversed after the screen loaded.
                var source = await cn.QueryFirstOrDefaultAsync<KeyQtyRow>(SqlQuery, keyArgs, transaction)
                    ?? throw new InvalidOperationException("A line no longer takes stock from this warehouse. Refresh and try again.");

                // Dispatched so far, counted again under the lock so a double click or a
                // second user cannot post the same goods twice.
                SqlQuery = @"
SELECT COALESCE(SUM(`BaseQty`), 0) FROM `TblDispatchEntry`
WHERE `RefType` = @RefType AND `RefTrId` = @RefTrId AND `RefDtlId` = @RefDtlId
  AND `WarehouseId` = @WarehouseId AND `BatchNumber` <=> @BatchNumber
FOR UPDATE;";
                var alreadyBase = await cn.ExecuteScalarAsync<decimal>(SqlQuery, keyArgs, transaction);

                // Example: 3 boxes with pack 12 give a base quantity of 36; 0.3333 with pack 3
                // gives 0.9999.
                var pack = source.Pack > 0 ? source.Pack : 1;
                var baseQty = Math.Round(qty * pack, 4);
                var remainingBase = source.BaseQty - alreadyBase;
                // Example: required 36 and already dispatched 30 leave 6; a request for one box of
                // 12 exceeds 6.00005, and the message says 0.5 are left (6 / 12). Math.Max shows 0
                // instead of a negative amount when the line is already over-dispatched.
                if (baseQty > remainingBase + QtyTolerance)
                    throw new InvalidOperationException(
                        $"Only {Math.Max(0, remainingBase / pack):0.####} left to dispatch for '{source.ItemName}'{(batchNumber is null ? "" : " (batch " + batchNumber + ")")}.");

                SqlQuery = @"
INSERT INTO `TblDispatchEntry`
(`RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, `ItemId`, `BatchNumber`, `UnitId`, `Pack`, `Qty`, `BaseQty`, `Note`, `UserId`)
VALUES
(@RefType, @RefTrId, @RefDtlId, @WarehouseId, @ItemId, @BatchNumber, @UnitId, @Pack, @Qty, @BaseQty, @Note, @UserId);";
                // Both Qty and BaseQty are stored, along with the Pack used, so an undo can
                // rebuild the base quantity from the entry alone.
                await cn.ExecuteAsync(SqlQuery, new
                {
                    request.RefType, request.RefTrId, RefDtlId = refDtlId, request.WarehouseId,
                    ItemId = source.ItemId, BatchNumber = batchNumber, UnitId = source.UnitId, Pack = pack,
                    Qty = qty, BaseQty = baseQty,
                    Note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim(),
                    UserId = request.UserId,
                }, transaction);
                lineCount++;
            }

            var warehouseName = await cn.ExecuteScalarAsync<string>(
                "SELECT `Name` FROM `TblWarehouse` WHERE `Id` = @Id;", new { Id = request.WarehouseId }, transaction);
            // The log row is written in the same transaction, so it is rolled back together with
            // the entries if any later step fails.
            await ActivityLogHelper.LogAsync(cn, transaction, request.RefType, request.RefTrId, "Dispatched",
                $"{lineCount} line(s) dispatched from {warehouseName}." + (string.IsNullOrWhiteSpace(request.Note) ? "" : " Note: " + request.Note.Trim()),
                request.UserId);

            transaction.Commit();
            return true;
        }
        catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
    }

    /// <summary>
    /// Reverses all or part of one positive dispatch entry by inserting a negative entry whose
    /// ReversedEntryId points at it; the original row is never changed. Partial undos can repeat
    /// until their total reaches the original quantity.
    /// </summary>
    public async Task<bool> UndoAsync(UndoDispatchRequest request)
    {
        // An undo is gated on its own right.
        await EnsureRightAsync(request.UserId, AppActivity.DispatchCenter, RightType.Undo, "undo a dispatch");
        // Called only for its throw when the Dispatch Center is off.
        await GetSettingsAsync();

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // Locks the original entry row until commit, so two undos of the same entry run one
            // after the other.
            SqlQuery = "SELECT * FROM `TblDispatchEntry` WHERE `Id` = @Id FOR UPDATE;";
            var entry = await cn.QueryFirstOrDefaultAsync<DispatchEntry>(SqlQuery, new { Id = request.EntryId }, transaction)
                ?? throw new InvalidOperationException("Dispatch entry not found.");
            // Rejects undo rows, which carry ReversedEntryId, and any row whose quantity is not
            // positive.
            if (entry.ReversedEntryId.HasValue || entry.Qty <= 0)
                throw new InvalidOperationException("Only a dispatch can be undone, not an undo.");
            // Access is checked on the warehouse stored in the entry, not on one given by the
            // caller.
            await EnsureWarehouseAccessAsync(request.UserId, entry.WarehouseId);

            SqlQuery = "SELECT COALESCE(-SUM(`Qty`), 0) FROM `TblDispatchEntry` WHERE `ReversedEntryId` = @Id;";
            var alreadyUndone = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { entry.Id }, transaction);
            // Example: an entry of 5 with one undo of -2 gives alreadyUndone 2 and undoable 3; a
            // request of 0 undoes 3, and a request of 4 fails with "Only 3".
            var undoable = entry.Qty - alreadyUndone;
            var qty = request.Qty > 0 ? request.Qty : undoable; // blank = undo it all
            // This check comes before the size check, so a blank request on a fully undone entry
            // gets the "already fully undone" message.
            if (undoable <= QtyTolerance) throw new InvalidOperationException("This dispatch has already been fully undone.");
            if (qty > undoable + QtyTolerance)
                throw new InvalidOperationException($"Only {undoable:0.####} of this dispatch can be undone.");

            SqlQuery = @"
INSERT INTO `TblDispatchEntry`
(`RefType`, `RefTrId`, `RefDtlId`, `WarehouseId`, `ItemId`, `BatchNumber`, `UnitId`, `Pack`, `Qty`, `BaseQty`, `ReversedEntryId`, `Note`, `UserId`)
VALUES
(@RefType, @RefTrId, @RefDtlId, @WarehouseId, @ItemId, @BatchNumber, @UnitId, @Pack, @Qty, @BaseQty, @ReversedEntryId, @Note, @UserId);";
            // BaseQty is rebuilt from the entry's Pack with the same four-place rounding as
            // DispatchAsync; undoing 1 at pack 12 inserts Qty -1 and BaseQty -12.
            await cn.ExecuteAsync(SqlQuery, new
            {
                entry.RefType, entry.RefTrId, entry.RefDtlId, entry.WarehouseId, entry.ItemId, entry.BatchNumber,
                entry.UnitId, entry.Pack, Qty = -qty, BaseQty = -Math.Round(qty * entry.Pack, 4),
                ReversedEntryId = entry.Id,
                Note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim(),
                UserId = request.UserId,
            }, transaction);

            var itemName = await cn.ExecuteScalarAsync<string>("SELECT `ItemName` FROM `TblItem` WHERE `ItemId` = @Id;", new { Id = entry.ItemId }, transaction);
            await ActivityLogHelper.LogAsync(cn, transaction, entry.RefType, entry.RefTrId, "DispatchUndone",
                $"Dispatch undone: {qty:0.####} of '{itemName}'{(entry.BatchNumber is null ? "" : " (batch " + entry.BatchNumber + ")")}." +
                (string.IsNullOrWhiteSpace(request.Note) ? "" : " Note: " + request.Note.Trim()),
                request.UserId);

            transaction.Commit();
            return true;
        }
        catch (Exception ex) { transaction.Rollback(); throw new Exception(ex.Message, ex); }
    }

    // ---------- helpers ----------

    private async Task<(DateTime StartDate, List<string> RefTypes)> GetSettingsAsync()
    {
        // Reads the single preference row with Id 1; Dapper maps the columns to the tuple fields
        // by position, so the SELECT order must match the tuple.
        SqlQuery = @"
SELECT `EnableDispatchCenter`, `DispatchStartDate`, `DispatchForInvoice`, `DispatchForDeliveryNote`, `DispatchForVendorCredit`
FROM `TblPreference` WHERE `Id` = 1;";
        var pref = await GetDataSingleAsync<(bool Enable, DateTime? StartDate, bool Inv, bool Dn, bool Vc)>(SqlQuery, null);
        if (!pref.Enable) throw new InvalidOperationException("The Dispatch Center is not enabled. Turn it on in Preferences.");

        var refTypes = new List<string>();
        if (pref.Inv) refTypes.Add("Invoice");
        if (pref.Dn) refTypes.Add("DeliveryNote");
        if (pref.Vc) refTypes.Add("VendorCredit");
        // Without a start date the cut-off is today, so the list then shows only ledger rows from
        // today onward.
        return ((pref.StartDate?.Date) ?? DateTime.Today.Date, refTypes);
    }

    private async Task EnsureWarehouseAccessAsync(int userId, int warehouseId)
    {
        // A warehouse id not found in TblWarehouse throws InvalidOperationException before any
        // access check runs.
        var branchId = await ExecuteScalarAsync<int?>(
            "SELECT `BranchId` FROM `TblWarehouse` WHERE `Id` = @Id;", new { Id = warehouseId })
            ?? throw new InvalidOperationException("Warehouse not found.");
        if (!await _userAccessRepo.ValidateAccessAsync(userId, branchId, warehouseId))
            throw new UnauthorizedAccessException("You do not have access to this warehouse.");
    }

    /// <summary>One row per detail line. Dispatched rows whose line has no ledger outflow
    /// (a sale that has been reversed) are kept; their zero <c>RequiredBaseQty</c> shows
    /// that the sale no longer exists.</summary>
    private static List<MergedLine> MergeLines(List<KeyQtyRow> required, List<KeyQtyRow> dispatched)
    {
        // Keyed by LineKey, whose ToKey turns an empty batch into null, so ledger and dispatch
        // rows that differ only in "" versus null meet on the same line.
        var lines = new Dictionary<LineKey, MergedLine>();
        foreach (var r in required)
        {
            var key = r.ToKey();
            lines[key] = new MergedLine { Key = key, Row = r, RequiredBaseQty = r.BaseQty };
        }
        foreach (var d in dispatched)
        {
            var key = d.ToKey();
            // A dispatch row fills in the matching required line; an unmatched one becomes a line
            // with zero required, using the dispatch row for its item, unit and pack.
            if (lines.TryGetValue(key, out var line)) { line.DispatchedBaseQty = d.BaseQty; line.LastAt = d.LastAt; }
            else lines[key] = new MergedLine { Key = key, Row = d, DispatchedBaseQty = d.BaseQty, LastAt = d.LastAt };
        }
        // A line survives with positive required quantity or with a net dispatch beyond tolerance;
        // a leftover line whose dispatches were fully undone (net 0) is dropped.
        return lines.Values.Where(l => l.RequiredBaseQty > 0 || Math.Abs(l.DispatchedBaseQty) > QtyTolerance).ToList();
    }

    private static DispatchDocumentRow BuildDocumentRow(string refType, int refTrId, int warehouseId, List<MergedLine> lines)
    {
        DispatchStatus status;
        if (lines.Any(l => l.DispatchedBaseQty > l.RequiredBaseQty + QtyTolerance)) status = DispatchStatus.OverDispatched;
        else if (lines.All(l => l.DispatchedBaseQty >= l.RequiredBaseQty - QtyTolerance)) status = DispatchStatus.Dispatched;
        else if (lines.Any(l => l.DispatchedBaseQty > QtyTolerance)) status = DispatchStatus.PartiallyDispatched;
        else status = DispatchStatus.Pending;

        // DispatchedLineCount counts only lines with required quantity whose dispatch matches it
        // within tolerance, so over-dispatched and leftover lines are not counted.
        // LastDispatchedAt is null when no line has a dispatch time.
        return new DispatchDocumentRow
        {
            RefType = refType,
            RefTrId = refTrId,
            WarehouseId = warehouseId,
            LineCount = lines.Count,
            DispatchedLineCount = lines.Count(l => l.RequiredBaseQty > 0 && Math.Abs(l.DispatchedBaseQty - l.RequiredBaseQty) <= QtyTolerance),
            Status = status,
            LastDispatchedAt = lines.Max(l => l.LastAt),
        };
    }

    private static async Task FillHeadersAsync(IDbConnection cn, List<DispatchDocumentRow> documents)
    {
        // Runs one master query per document type. The party comes from TblClient through the
        // type's PartyFk, for customers and vendors alike.
        foreach (var grp in documents.GroupBy(d => d.RefType))
        {
            var info = DocTables[grp.Key];
            var sql = $@"
SELECT m.`Id`, m.`FullVchNo`, m.`VchDateTime`, m.`BranchId`, b.`Name` AS BranchName, c.`ClientName` AS PartyName
FROM `{info.Master}` m
LEFT JOIN `TblBranch` b ON b.`Id` = m.`BranchId`
LEFT JOIN `TblClient` c ON c.`Id` = m.`{info.PartyFk}`
WHERE m.`Id` IN @Ids;";
            var headers = (await cn.QueryAsync<HeaderRow>(sql, new { Ids = grp.Select(d => d.RefTrId).Distinct().ToList() }))
                .ToDictionary(h => h.Id);
            foreach (var d in grp)
            {
                // A missing master row gets "#" plus the id as its voucher number and keeps
                // default values for its other header fields.
                if (!headers.TryGetValue(d.RefTrId, out var h)) { d.FullVchNo = $"#{d.RefTrId}"; continue; }
                d.FullVchNo = h.FullVchNo;
                d.VchDateTime = h.VchDateTime;
                d.BranchId = h.BranchId;
                d.BranchName = h.BranchName;
                d.PartyName = h.PartyName;
            }
        }
        // All warehouse names are loaded in one query after the per-type loop.
        var warehouses = (await cn.QueryAsync<(int Id, string Name)>(
            "SELECT `Id`, `Name` FROM `TblWarehouse` WHERE `Id` IN @Ids;",
            new { Ids = documents.Select(d => d.WarehouseId).Distinct().ToList() })).ToDictionary(w => w.Id, w => w.Name);
        foreach (var d in documents) d.WarehouseName = warehouses.TryGetValue(d.WarehouseId, out var w) ? w : null;
    }

    /// <summary>
    /// Value-equality key for MergeLines, with BatchNumber null when there is no batch.
    /// </summary>
    private readonly record struct LineKey(string RefType, int RefTrId, int RefDtlId, int WarehouseId, string? BatchNumber);

    /// <summary>
    /// Shared row shape for every ledger and dispatch query; columns a query does not select keep
    /// their defaults, such as ItemId 0 in the list queries.
    /// </summary>
    private class KeyQtyRow
    {
        public string RefType { get; set; } = "";
        public int RefTrId { get; set; }
        public int RefDtlId { get; set; }
        public int WarehouseId { get; set; }
        public string? BatchNumber { get; set; }
        public int ItemId { get; set; }
        public int UnitId { get; set; }
        public decimal Pack { get; set; }
        public decimal BaseQty { get; set; }
        public string? ManBatchNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? LastAt { get; set; }
        public string? ItemName { get; set; }
        public LineKey ToKey() => new(RefType, RefTrId, RefDtlId, WarehouseId, string.IsNullOrEmpty(BatchNumber) ? null : BatchNumber);
    }

    /// <summary>
    /// Row is the ledger row when one exists, otherwise the dispatch row, and supplies the item,
    /// unit, pack, maker's batch and expiry shown for the line.
    /// </summary>
    private class MergedLine
    {
        public LineKey Key { get; set; }
        public KeyQtyRow Row { get; set; } = new();
        public decimal RequiredBaseQty { get; set; }
        public decimal DispatchedBaseQty { get; set; }
        public DateTime? LastAt { get; set; }
    }

    /// <summary>
    /// Master voucher columns used by FillHeadersAsync, keyed by the master Id, which matches
    /// RefTrId.
    /// </summary>
    private class HeaderRow
    {
        public int Id { get; set; }
        public string? FullVchNo { get; set; }
        public DateTime VchDateTime { get; set; }
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public string? PartyName { get; set; }
    }
}
