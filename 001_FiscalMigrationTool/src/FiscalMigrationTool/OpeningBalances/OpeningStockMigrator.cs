using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalMigrationTool.Config;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using System.Data;

namespace FiscalMigrationTool.OpeningBalances;

/* ---------------------------------------------------------------------------
 * The opening-stock move:
 *
 *   Old app:  TblItemTranDtl — the receipts (IncreaseInv = 1) minus the issues (IncreaseInv = -1), per branch & item,
 *             at the item's average cost (taken from the receipts)
 *   New app:  a posted InventoryAdjustment (Reason OpeningStock) per warehouse, the balancing account
 *             Preferences.AccIdOpeningBalanceEquity, and batch-tracked items get a batch set to "OB-<opening date>".
 *
 *   The stock is posted through the new app's own InventoryAdjustmentRepository.AddAsync, on the item's base unit.
 *   Items that don't keep stock, aren't migrated yet or are inactive are listed and left out rather than failing
 *   the whole posting.
 *   A second run cancels what the earlier run posted and posts it again.
 */
public class OpeningStockMigrator
{
    /// <summary>
    /// Earlier runs are found by Note LIKE NotePrefix + "%". If this text changes, adjustments
    /// posted under the old text are no longer found or replaced.
    /// </summary>
    public const string NotePrefix = "Migrated opening stock";

    private readonly MigrationProfile _profile;

    public OpeningStockMigrator(MigrationProfile profile)
    {
        _profile = profile;
    }

    // -------------------------------------------------------------------------
    /// <summary>The new company's active warehouses, to choose from: (Id, "Name (Branch)", BranchId).</summary>
    public async Task<List<(int Id, string Label, int BranchId, string? BranchName)>> ReadWarehousesAsync()
    {
        await using var cn = new MySqlConnection(_profile.BuildNewConnectionString());
        await cn.OpenAsync();
        var warehouses = await cn.QueryAsync<NewWarehouse>(@"
            SELECT w.`Id`, w.`Name`, w.`BranchId`, b.`Name` AS BranchName
            FROM `TblWarehouse` w LEFT JOIN `TblBranch` b ON b.`Id` = w.`BranchId`
            WHERE w.`IsActive` = 1
            ORDER BY b.`Name`, w.`Name`");
        // The LEFT JOIN can miss the branch, so the label falls back to "branch #<id>".
        return warehouses.Select(w => (w.Id, w.Name + " (" + (w.BranchName ?? $"branch #{w.BranchId}") + ")", w.BranchId, w.BranchName)).ToList();
    }

    // =========================================================================
    // Reading the opening stock off the old app

    /// <summary>
    /// Reads, per branch and item, the balance as it stands at the end of <paramref name="closingDate"/>:
    /// receipts added up, issues taken away. The average cost per item comes from the same receipts
    /// (quantity times cost, per item over all branches). An item that nets out to less than zero is flagged
    /// and not carried over.
    /// </summary>
    public async Task<StockSnapshot> ReadAsync(DateTime closingDate)
    {
        // Only the date is kept. The queries compare CAST(VchDate AS DATE) <= AsOf, so the whole
        // closing day is included.
        var snap = new StockSnapshot { ClosingDate = closingDate.Date };
        var p = new { CompanyId = _profile.SourceCompanyId, AsOf = closingDate.Date };

        await using (var oldCn = new SqlConnection(_profile.BuildOldConnectionString(null)))
        {
            await oldCn.OpenAsync();

            // Qty is the sum of IncreaseInv × QtyReceived × Pack, with a null or zero Pack counted
            // as 1. For example, a receipt of 5 packs of 12 (+60) and an issue of 2 packs of 12
            // (−24) net to 36. The sum is FLOAT, so it is rounded below.
            var rows = await oldCn.QueryAsync<OldRow>(@"
                SELECT m.BranchId, b.BrName AS BranchName, d.ItemId, i.ITEM_CODE AS ItemCode, i.ITEM_NAME AS ItemName,
                       SUM(CAST(d.IncreaseInv AS FLOAT) * ISNULL(d.QtyReceived, 0) * (CASE WHEN ISNULL(d.Pack, 0) = 0 THEN 1 ELSE d.Pack END)) AS Qty
                FROM TblItemTranDtl d
                INNER JOIN TblTranMas m ON m.TrId = d.TrId
                LEFT JOIN TblBranch b ON b.Id = m.BranchId
                LEFT JOIN TblItems i ON i.ITEM_ID = d.ItemId
                WHERE m.CompanyId = @CompanyId AND m.Posted = 1 AND d.IncreaseInv IN (1, -1)
                  AND CAST(m.VchDate AS DATE) <= @AsOf
                GROUP BY m.BranchId, b.BrName, d.ItemId, i.ITEM_CODE, i.ITEM_NAME", p, commandTimeout: 600);

            // Average cost per item over all branches: receipts' cost, weighted by quantity.
            var cost = (await oldCn.QueryAsync<(int ItemId, double Qty, double Value)>(@"
                SELECT d.ItemId,
                       SUM(ISNULL(d.QtyReceived, 0) * (CASE WHEN ISNULL(d.Pack, 0) = 0 THEN 1 ELSE d.Pack END)) AS Qty,
                       SUM(ISNULL(d.QtyReceived, 0) * (CASE WHEN ISNULL(d.Pack, 0) = 0 THEN 1 ELSE d.Pack END) * CAST(ISNULL(d.Cost, 0) AS FLOAT)) AS Value
                FROM TblItemTranDtl d
                INNER JOIN TblTranMas m ON m.TrId = d.TrId
                WHERE m.CompanyId = @CompanyId AND m.Posted = 1 AND d.IncreaseInv = 1
                  AND CAST(m.VchDate AS DATE) <= @AsOf
                GROUP BY d.ItemId", p, commandTimeout: 600))
                       .ToDictionary(c => c.ItemId, c => c.Qty > 0 ? Math.Round((decimal)(c.Value / c.Qty), 4) : 0m);

            foreach (var r in rows)
            {
                // Rounding to 4 places first means a float residue such as 0.0000000001 counts as
                // zero and the row is dropped.
                var qty = Math.Round((decimal)r.Qty, 4);
                if (qty == 0m) continue; // fully taken out: the old app holds no stock here

                // Negative rows are still added, with a Problem set, so they appear in the listing
                // without being posted.
                snap.Rows.Add(new StockBalance
                {
                    OldBranchId = r.BranchId,
                    OldBranch = string.IsNullOrWhiteSpace(r.BranchName) ? $"Branch #{r.BranchId}" : r.BranchName!.Trim(),
                    OldItemId = r.ItemId,
                    ItemCode = r.ItemCode?.Trim() ?? "",
                    ItemName = r.ItemName?.Trim() ?? $"Item #{r.ItemId}",
                    Qty = qty,
                    UnitCost = cost.GetValueOrDefault(r.ItemId),
                    Problem = qty < 0m
                        ? "Negative stock in the old app — not carried over (correct it in FiscalApp by hand)"
                        : null
                });
            }

            // Stock account as the old app left it at the end of the closing date (from the balances). The default
            // stock account = the asset account flagged in TblPreference_DefaultAccounts.
            try
            {
                // With no matching row, QueryFirstOrDefault returns the default tuple (both Num
                // and Name null), and the stock-account fields stay unset.
                var acc = await oldCn.QueryFirstOrDefaultAsync<(string? Num, string? Name, decimal Bal)>(@"
                    SELECT a.AccNumber, a.AccName, SUM(ISNULL(b.DrBalance, 0)) - SUM(ISNULL(b.CrBalance, 0)) AS Balance
                    FROM TblPreference_DefaultAccounts pd
                    INNER JOIN TblAccount a ON a.Id = pd.DefAccId
                    LEFT JOIN TblAccountBalance b ON b.AccId = a.Id AND b.CompanyId = @CompanyId AND b.IsGroup = 0 AND CAST(b.VchDate AS DATE) <= @AsOf
                    WHERE pd.CompanyId = @CompanyId AND pd.TypeName = 'Asset'
                    GROUP BY a.AccNumber, a.AccName", p, commandTimeout: 300);
                if (acc.Num != null || acc.Name != null)
                {
                    snap.OldStockAccountBalance = Math.Round(acc.Bal, 2);
                    snap.OldStockAccount = (acc.Num + " " + acc.Name).Trim();
                }
            }
            catch (SqlException) { /* no default-account listing on this data set — skip the stock-account figure */ }

            // This list is built before the item checks below. A branch with positive stock
            // therefore still needs a warehouse even if all its items later get a Problem.
            foreach (var branch in snap.Rows.Where(r => r.Qty > 0m)
                         .GroupBy(r => (r.OldBranchId, r.OldBranch)).OrderBy(g => g.Key.OldBranch))
                snap.Branches.Add(new StockBranch { OldBranchId = branch.Key.OldBranchId, OldBranch = branch.Key.OldBranch });
        }

        await using (var cn = new MySqlConnection(_profile.BuildNewConnectionString()))
        {
            await cn.OpenAsync();

            // Without a MigrationIdMap table the map is empty, and every item is flagged as not
            // migrated. int.Parse throws if a NewId is not a number.
            var map = await cn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND LOWER(table_name) = 'migrationidmap'") > 0
                ? (await cn.QueryAsync<(string OldId, string NewId)>("SELECT OldId, NewId FROM MigrationIdMap WHERE EntityType = 'Item'"))
                    .ToDictionary(r => r.OldId, r => int.Parse(r.NewId))
                : new Dictionary<string, int>();

            var items = (await cn.QueryAsync<NewItem>(@"SELECT `ItemId`, `TypeId`, `BaseUnitId`, `TrackingMethod`, `IsActive` FROM `TblItem`"))
                .ToDictionary(i => i.ItemId);

            var equity = await cn.ExecuteScalarAsync<int?>("SELECT `AccIdOpeningBalanceEquity` FROM `TblPreference` WHERE `Id` = 1");
            // Null and zero both count as "not set".
            snap.EquityAccountId = equity is > 0 ? equity : null;
            if (snap.EquityAccountId is int equityId)
                snap.EquityAccount = await cn.ExecuteScalarAsync<string?>(
                    "SELECT CONCAT(`AccNumber`, ' ', `AccName`) FROM `TblAccount` WHERE `Id` = @Id", new { Id = equityId });

            // Rows already flagged, such as negative stock, are skipped so their message is not
            // overwritten.
            foreach (var r in snap.Rows.Where(r => r.Problem == null))
            {
                if (!map.TryGetValue(r.OldItemId.ToString(), out var itemId) || !items.TryGetValue(itemId, out var item))
                { r.Problem = "Item not migrated yet — run the \"Items\" stage first"; continue; }

                r.NewItemId = itemId;
                r.NewBaseUnitId = item.BaseUnitId;
                r.TrackingMethod = item.TrackingMethod;
                // Only TypeId 2 or 3 passes. The first failing check sets the message, and passing
                // all of them clears Problem to null.
                r.Problem = item.TypeId is not (2 or 3) ? "The FiscalApp item doesn't keep stock (service / other type)"
                          : item.BaseUnitId <= 0 ? "The FiscalApp item has no base unit"
                          : !item.IsActive ? "The FiscalApp item is inactive — activate it first"
                          : null;
            }

            // Adjustments a run of this migration already posted, so a re-run can replace them.
            foreach (var e in await cn.QueryAsync<ExistingRow>(@"
                SELECT a.`Id`, a.`FullVchNo`, a.`VchDateTime`, w.`Name` AS Warehouse
                FROM `TblInventoryAdjustment` a LEFT JOIN `TblWarehouse` w ON w.`Id` = a.`WarehouseId`
                WHERE a.`Reason` = @Reason AND a.`Status` = @Posted AND a.`Note` LIKE @Note
                ORDER BY a.`Id`", new { Reason = (int)InventoryAdjustmentReason.OpeningStock, Posted = (int)InventoryAdjustmentStatus.Posted, Note = NotePrefix + "%" }))
                snap.ExistingAdjustments.Add((e.Id, e.FullVchNo, e.VchDateTime, e.Warehouse ?? ""));
        }
        return snap;
    }

    // -------------------------------------------------------------------------
    /// <summary>Probes whether the new company can take an opening stock — a warehouse and an equity account set.</summary>
    public async Task<string?> CheckNewCompanyAsync()
    {
        await using var cn = new MySqlConnection(_profile.BuildNewConnectionString());
        await cn.OpenAsync();
        var equity = await cn.ExecuteScalarAsync<long?>("SELECT `AccIdOpeningBalanceEquity` FROM `TblPreference` WHERE `Id` = 1");
        // Null and zero both mean the equity account is not set.
        if (equity is null or 0) return "Set the default Opening Balance Equity account in FiscalApp Preferences first.";
        var wh = await cn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM `TblWarehouse` WHERE `IsActive` = 1");
        return wh == 0 ? "The new company has no warehouse. Create the warehouses in FiscalApp first." : null;
    }

    // -------------------------------------------------------------------------
    /// <summary>
    /// Posts the snapshot: one posted opening-stock adjustment per warehouse. A later run of this migration
    /// cancels what it posted last time first and posts it again.
    /// One FiscalApp batch per batch-tracked item, quantities in the item's base unit. If an adjustment fails,
    /// what was posted before it stays — run it again to redo it once the cause is fixed.
    /// </summary>
    public async Task<List<string>> PostAsync(StockSnapshot snap, DateTime openingDate, bool replaceExisting)
    {
        // All these checks run before anything is cancelled or posted, so a failure here changes
        // nothing.
        if (snap.EquityAccountId == null) throw new InvalidOperationException("Opening Balance Equity is not set in FiscalApp Preferences.");
        var noWarehouse = snap.Branches.Where(b => b.WarehouseId == null).Select(b => b.OldBranch).ToList();
        if (noWarehouse.Count > 0)
            throw new InvalidOperationException("Choose a warehouse for: " + string.Join(", ", noWarehouse));
        // Rows are grouped per old branch, and then branches are grouped by their warehouse. Two
        // old branches mapped to one warehouse become one adjustment. First() always finds the
        // branch because Branches holds every branch with Qty > 0.
        var byWarehouse = snap.Ready.Where(r => r.Qty > 0m).GroupBy(r => snap.Branches.First(b => b.OldBranchId == r.OldBranchId))
            .GroupBy(g => (g.Key.WarehouseId!.Value, g.Key.WarehouseBranchId, g.Key.Warehouse!)).ToList();
        if (byWarehouse.Count == 0) throw new InvalidOperationException("There is no stock to post.");

        var tenant = new TenantContext
        {
            ConnectionString = _profile.BuildNewConnectionString(),
            // Postings are signed as the FiscalApp user configured for the migration.
            AuthenticatedUserId = _profile.FiscalAppUserId
        };
        RequestIdentity.AuthenticatedUserId = _profile.FiscalAppUserId;
        var units = new UnitRepository(tenant);
        var adjustments = new InventoryAdjustmentRepository(tenant, new ItemRepository(tenant, units), units);

        // A run that replaces an old posting cancels it first — FiscalApp has no editing a posted row.
        if (snap.ExistingAdjustments.Count > 0)
        {
            // Cancelling comes before posting. If a posting later fails, the earlier opening stock
            // stays cancelled, which the error message reports.
            if (!replaceExisting)
                throw new InvalidOperationException("Opening stock " + string.Join(", ", snap.ExistingAdjustments.Select(e => e.Number)) + " from an earlier run is still posted.");
            foreach (var e in snap.ExistingAdjustments)
                await adjustments.CancelAsync(e.Id, "Replaced by a new run of the migration tool", _profile.FiscalAppUserId);
        }

        var posted = new List<string>();
        try
        {
            foreach (var wh in byWarehouse)
            {
                // The same item coming from several old branches into one warehouse is merged into
                // one line, summing the quantities.
                var detail = wh.SelectMany(g => g)
                    .GroupBy(r => r.NewItemId!.Value)
                    .Select(g =>
                    {
                        var first = g.First();
                        var qty = g.Sum(r => r.Qty);
                        // Average cost of what's carried in, weighted; falls back to the first row's cost.
                        var rate = qty > 0 ? Math.Round(g.Sum(r => r.Qty * r.UnitCost) / qty, 4) : first.UnitCost;
                        var line = new InventoryAdjustmentDetail
                        {
                            ItemId = g.Key,
                            ItemCode = first.ItemCode,
                            ItemName = first.ItemName,
                            UnitId = first.NewBaseUnitId,
                            NewQty = qty,
                            Rate = rate,
                            TrackingMethod = first.TrackingMethod
                        };
                        if (first.TrackingMethod == InventoryTrackingMethod.Batch)
                        {
                            // The batch number is "OB-" followed by the opening date as yyyyMMdd.
                            // The whole line quantity goes into this one batch.
                            var batch = $"OB-{openingDate:yyyyMMdd}";
                            line.BatchAllocations.Add(new BatchAllocation
                            {
                                BatchNumber = batch,
                                ManBatchNumber = batch,
                                Qty = qty
                            });
                        }
                        return line;
                    })
                    .Select((l, i) => { l.LineNo = i + 1; return l; })
                    .ToList();

                // The branch that posts it is the warehouse's own.
                var adj = new InventoryAdjustmentMaster
                {
                    VchDateTime = openingDate.Date,
                    BranchId = wh.Key.WarehouseBranchId,
                    WarehouseId = wh.Key.Item1,
                    Reason = InventoryAdjustmentReason.OpeningStock,
                    Status = InventoryAdjustmentStatus.Posted,
                    Note = $"{NotePrefix} from old Fiscal (branch {string.Join(", ", wh.Select(g => g.Key.OldBranch))}, closing {snap.ClosingDate:dd-MMM-yyyy})",
                    AccIdInventoryAdjustmentOverride = snap.EquityAccountId.Value,
                    UserIdAdd = _profile.FiscalAppUserId,
                    Details = detail
                };

                await adjustments.AddAsync(adj);
                // This list is what the error message reports as already posted if a later
                // warehouse fails.
                posted.Add(adj.FullVchNo + " (" + wh.Key.Item3 + ")");
            }
        }
        catch (Exception ex)
        {
            var done = posted.Count > 0 ? "\nAlready posted: " + string.Join(", ", posted) + " — they stay; running again replaces them." : "";
            var redone = snap.ExistingAdjustments.Count > 0 ? "\nThe earlier opening stock was already cancelled." : "";
            // The original exception is kept as the inner exception. The message adds what stays
            // posted and what was cancelled.
            throw new InvalidOperationException(ex.Message + done + redone, ex);
        }
        return posted;
    }

    // -------------------------------------------------------------------------
    private sealed class OldRow
    {
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public int ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public double Qty { get; set; }
    }

    private sealed class NewItem
    {
        public int ItemId { get; set; }
        public int TypeId { get; set; }
        public int BaseUnitId { get; set; }
        public InventoryTrackingMethod TrackingMethod { get; set; }
        public bool IsActive { get; set; }
    }

    private sealed class NewWarehouse
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
    }

    private sealed class ExistingRow
    {
        public int Id { get; set; }
        public string FullVchNo { get; set; } = "";
        public DateTime VchDateTime { get; set; }
        public string? Warehouse { get; set; }
    }
}
