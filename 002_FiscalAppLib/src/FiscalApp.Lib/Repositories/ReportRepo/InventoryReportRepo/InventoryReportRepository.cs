/*
 * Builds inventory reports from the stock ledger. Each public method first returns an empty result
 * when no warehouses are chosen. It then runs Dapper queries over the ledger, item, unit,
 * warehouse and account tables, and finishes totals, statuses, filtering and sorting in C#.
 * Quantities are sums of Flow × BaseQty, so +1 rows add stock and −1 rows remove it. Date bounds
 * are exclusive next-midnight limits built by Params or inline. The SQL text is written into the
 * inherited SqlQuery member, and each method sets it immediately before the call that reads it.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.InventoryReportRepo;

/// <summary>Dapper implementation of <see cref="IInventoryReportRepository"/>, keyed to the ERP's real schema.</summary>
public class InventoryReportRepository : MasterBase, IInventoryReportRepository
{
    /// <summary>Largest number of movement rows one report run will return.</summary>
    public const int MaxMovementRows = 10000;
    /// <summary>The stock items a warehouse can actually hold – goods and consumables.</summary>
    private const string StockItem = "i.`TypeId` IN (2, 3)";
    /// <summary>Filters to one item, category or sub-category when chosen; otherwise all rows.</summary>
    private const string ItemFilter = """

          AND (@ItemId IS NULL OR i.`ItemId` = @ItemId)
          AND (@CategoryId IS NULL OR i.`CatId` = @CategoryId)
          AND (@SubCategoryId IS NULL OR i.`SubCatId` = @SubCategoryId)
        """;
    /// <summary>Item columns shared by most inventory reports.</summary>
    private const string ItemColumns = "i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode";
    /// <summary>Joins that resolve an item's unit and category; every item has a base unit.</summary>
    private const string ItemJoins = """
        INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
        LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
        """;

    /// <summary>
    /// SqlQuery, GetDataListAsync, GetDataSingleAsync and DapperConnection are not declared here,
    /// so they come from MasterBase, which receives the tenant context.
    /// </summary>
    public InventoryReportRepository(ITenantContext tenantContext) : base(tenantContext) { }

    /// <summary>
    /// Binds a filter's dates, optional item/category selection and its warehouse scope as Dapper parameters;
    /// <paramref name="asOf"/>, when given, replaces the filter's as-of date.
    /// </summary>
    private static object Params(InventoryReportFilter f, List<int> warehouseIds,
        DateTime? asOf = null) => new
    {
        WarehouseIds = warehouseIds,
        FromDate = f.FromDate.Date,
        ToDateExclusive = f.ToDate.Date.AddDays(1),
        AsOfExclusive = (asOf?.Date ?? f.AsOfDate.Date).AddDays(1),
        f.ItemId, f.CategoryId, f.SubCategoryId
    };

    /// <summary>"In Stock" / "Low Stock" / "Out of Stock".</summary>
    private static string StatusText(decimal qty, decimal reorderLevel) =>
        qty <= 0 ? "Out of Stock" : reorderLevel > 0 && qty <= reorderLevel ? "Low Stock" : "In Stock";

    // ---- 1. Inventory Summary ----

    /// <summary>
    /// One row per stock item across the selected warehouses – opening + receipts − issues = closing, using the
    /// signed-flow pattern (Flow = +1 IN / −1 OUT) over Regular stock only.
    /// </summary>
    public async Task<List<InventorySummaryRow>> GetInventorySummaryAsync(
        InventoryReportFilter filter, List<int> warehouseIds)
    {
        // The SQL uses `IN @WarehouseIds`, so an empty list would yield no meaningful scope;
        // returning early avoids the query altogether.
        if (!warehouseIds.Any()) return [];

            // The ledger conditions sit in the LEFT JOIN rather than the WHERE clause, so items
            // with no matching ledger rows still appear with NULL sums that COALESCE turns into 0.
            // Rows before FromDate feed OpeningQty, and rows from FromDate up to ToDateExclusive
            // feed QtyIn and QtyOut.
            SqlQuery = $"""
            SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode, i.`ReorderLevel`,
                   COALESCE(SUM(CASE WHEN sl.`TranDate` < @FromDate THEN sl.`Flow` * sl.`BaseQty` END), 0) AS OpeningQty,
                   COALESCE(SUM(CASE WHEN sl.`TranDate` >= @FromDate AND sl.`Flow` = 1 THEN sl.`BaseQty` END), 0) AS QtyIn,
                   COALESCE(SUM(CASE WHEN sl.`TranDate` >= @FromDate AND sl.`Flow` = -1 THEN sl.`BaseQty` END), 0) AS QtyOut
            FROM `TblItem` i
            INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
            LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
            LEFT JOIN `TblStockLedger` sl ON sl.`ItemId` = i.`ItemId` AND sl.`StockStatus` = 1
                 AND sl.`WarehouseId` IN @WarehouseIds AND sl.`TranDate` < @ToDateExclusive
            WHERE {StockItem} {ItemFilter}
            GROUP BY i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name`, bu.`Code`, i.`ReorderLevel`
            ORDER BY i.`ItemName`;
            """;

        // Params turns ToDate into the midnight after it, so a ToDate of day D at 14:00 still
        // counts every entry posted on day D.
        var rows = (await GetDataListAsync<InventorySummaryRow>(SqlQuery, Params(filter, warehouseIds))).ToList();

        foreach (var r in rows)
        {
            // Closing is derived in C#, not SQL. For example, opening 10, receipts 5 and issues 3
            // give closing 12.
            r.ClosingQty = r.OpeningQty + r.QtyIn - r.QtyOut;
            // The status uses the closing quantity. With a reorder level of 10, closing 12 reads
            // "In Stock", 10 reads "Low Stock" and 0 or below reads "Out of Stock".
            r.StockStatusText = StatusText(r.ClosingQty, r.ReorderLevel);
        }

        // A row is dropped only when all four figures are zero. An item with no movement but a
        // non-zero opening balance is kept.
        return filter.IncludeZero
            ? rows
            : rows.Where(r => r.OpeningQty != 0 || r.QtyIn != 0 || r.QtyOut != 0 || r.ClosingQty != 0).ToList();
    }

    // ---- 2. Stock By Warehouse (pivot) ----

    /// <summary>
    /// Item rows × one quantity column per warehouse – on-hand at the date – with row/column totals, columns
    /// built in code from the warehouses that have stock. Packing is a separate block only when packing entries
    /// are included; never mixed into Regular's on-hand total.
    /// </summary>
    public async Task<StockByWarehouseResult> GetStockByWarehouseAsync(
        InventoryReportFilter filter, List<int> warehouseIds)
    {
        // An empty result object, not null, is returned when no warehouses are chosen.
        if (!warehouseIds.Any()) return new StockByWarehouseResult();

            // Each item × warehouse × status group becomes one cell. HAVING Qty <> 0 drops cells
            // that net to zero, so a warehouse whose stock has all been issued does not become a
            // column.
            SqlQuery = $"""
            SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode, w.`Id` AS WarehouseId, w.`Name` AS WarehouseName, sl.`StockStatus`, SUM(sl.`Flow` * sl.`BaseQty`) AS Qty
            FROM `TblStockLedger` sl
            INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
            INNER JOIN `TblWarehouse` w ON w.`Id` = sl.`WarehouseId`
            INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
            LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
            WHERE sl.`StockStatus` IN @Statuses AND sl.`WarehouseId` IN @WarehouseIds AND sl.`TranDate` < @AsOfExclusive
              AND {StockItem} {ItemFilter}
            GROUP BY i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name`, bu.`Code`, w.`Id`, w.`Name`, sl.`StockStatus`
            HAVING Qty <> 0;
            """;
        // Status 1 is always queried. Status 2 is added only when packing is requested, so without
        // it the packing lists below come out empty.
        int[] statuses = filter.IncludePacking
            ? [1, 2]
            : [1];
        // Inline parameters are used instead of Params because this query needs Statuses, and only
        // the as-of bound matters here.
        var cells = (await GetDataListAsync<WarehouseCell>(
            SqlQuery,
            new { Statuses = statuses, WarehouseIds = warehouseIds, AsOfExclusive = filter.AsOfDate.Date.AddDays(1), filter.ItemId, filter.CategoryId, filter.SubCategoryId })).ToList();

        // The cells are split by status so that regular and packing each get their own column
        // list. A warehouse holding only packing stock therefore appears in PackingWarehouses but
        // not in Warehouses.
        var regularCells = cells.Where(c => c.StockStatus == 1).ToList();
        var packingCells = cells.Where(c => c.StockStatus == 2).ToList();

        // Helper builds the warehouse-column list for a given set of cells (one per status block).
        static List<WarehouseRef> ColumnsFor(List<WarehouseCell> list) =>
            list.GroupBy(c => c.WarehouseId)
                .Select(g => new WarehouseRef { Id = g.Key, Name = g.First().WarehouseName ?? "" })
                .OrderBy(w => w.Name).ToList();

        // Within one item and one status the SQL groups by warehouse, so each warehouse occurs at
        // most once and the ToDictionary calls cannot hit a duplicate key. TotalQty sums only
        // status-1 cells, which keeps packing out of the on-hand total.
        return new StockByWarehouseResult
        {
            Warehouses = ColumnsFor(regularCells),
            PackingWarehouses = ColumnsFor(packingCells),
            Rows = cells.GroupBy(c => c.ItemId).Select(g => new WarehouseStockRow
            {
                ItemId = g.Key,
                ItemCode = g.First().ItemCode,
                ItemName = g.First().ItemName,
                CategoryName = g.First().CategoryName,
                BaseUnitCode = g.First().BaseUnitCode,
                QtyByWarehouse = g.Where(c => c.StockStatus == 1)
                    .ToDictionary(c => c.WarehouseId, c => c.Qty),
                TotalQty = g.Where(c => c.StockStatus == 1).Sum(c => c.Qty),
                PackingByWarehouse = g.Where(c => c.StockStatus == 2)
                    .ToDictionary(c => c.WarehouseId, c => c.Qty),
                PackingQty = g.Where(c => c.StockStatus == 2).Sum(c => c.Qty)
            }).OrderBy(r => r.ItemName).ToList()
        };
    }

    // ---- 3. Inventory Valuation ----

    /// <summary>
    /// On-hand value per item (with average cost and % share of total) over Regular stock; ledger rows without a
    /// unit cost add quantity but no value. Packing is never valued here.
    /// </summary>
    public async Task<List<InventoryValuationRow>> GetValuationAsync(
        InventoryReportFilter filter, List<int> warehouseIds)
    {
        // Like the other reports, this returns an empty list at once when no warehouses are given.
        if (!warehouseIds.Any()) return [];

        // The cost columns have no properties on ValuationCell, so they bind to the inherited
        // StockPostingHelper.CostAggregate, whose Value the method reads. Rows are grouped per
        // warehouse in SQL and merged per item in C# below.
        SqlQuery = $"""
            SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode, sl.`WarehouseId`,
                   COALESCE(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END), 0) AS InValue,
                   COALESCE(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` ELSE 0 END), 0) AS InCostedQty,
                   COALESCE(SUM(CASE WHEN sl.`Flow` = -1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END), 0) AS OutValue,
                   COALESCE(SUM(CASE WHEN sl.`UnitCost` IS NULL THEN sl.`Flow` * sl.`BaseQty` ELSE 0 END), 0) AS UncostedNetQty,
                   COALESCE(SUM(sl.`Flow` * sl.`BaseQty`), 0) AS OnHandQty
            FROM `TblStockLedger` sl
            INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
            INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
            LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
            WHERE sl.`StockStatus` = 1 AND sl.`WarehouseId` IN @WarehouseIds AND sl.`TranDate` < @AsOfExclusive
              AND {StockItem} {ItemFilter}
            GROUP BY i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name`, bu.`Code`, sl.`WarehouseId`;
            """;
        // Each item's warehouse cells are summed into one row. Both the item filter and the zero
        // filter run before the share percentages are worked out.
        var rows = (await GetDataListAsync<ValuationCell>(
                SqlQuery, Params(filter, warehouseIds)))
            .GroupBy(c => c.ItemId).Select(g =>
            {
                // On-hand includes uncosted quantity, while value only includes costed rows. For
                // example, a value of 120 over 10 on hand gives an average cost of 12.0000.
                var onHand = g.Sum(c => c.OnHandQty);
                var value = g.Sum(c => c.Value);
                return new InventoryValuationRow
                {
                    ItemId = g.Key,
                    ItemCode = g.First().ItemCode,
                    ItemName = g.First().ItemName,
                    CategoryName = g.First().CategoryName,
                    BaseUnitCode = g.First().BaseUnitCode,
                    OnHandQty = onHand,
                    StockValue = Math.Round(value, 4),
                    AverageCost = onHand != 0 ? Math.Round(value / onHand, 4) : 0
                };
            })
            .Where(r => filter.IncludeZero || r.OnHandQty != 0)
            .ToList();

        // Shares are taken against the total of the rounded StockValue figures. For example, 100
        // out of a total of 400 gives 25.00. When the total is zero, every share is set to 0 to
        // avoid dividing by zero.
        var total = rows.Sum(r => r.StockValue);
        foreach (var r in rows)
            r.SharePercent = total != 0 ? Math.Round(r.StockValue / total * 100, 2) : 0;

        // The highest-value items come first, and ties are ordered by name.
        return rows.OrderByDescending(r => r.StockValue).ThenBy(r => r.ItemName).ToList();
    }

    // ---- 4. Batch, Lot And Expiry ----

    /// <summary>
    /// On-hand batches/lots with manufacturing + expiry dates, sorted earliest-expiring first, batches without an
    /// expiry date last. Positive on-hand only – consumed batches drop off. Rows without a batch number are left out.
    /// </summary>
    public async Task<List<BatchExpiryRow>> GetBatchExpiryAsync(
        InventoryReportFilter filter, List<int> warehouseIds)
    {
        // This returns an empty list at once when no warehouses are chosen.
        if (!warehouseIds.Any()) return [];

            // The grouping is per item, warehouse and batch number. MIN picks one manufacturer
            // batch, expiry and best-before value when a batch's rows differ. In the ORDER BY,
            // `(expiry IS NULL)` is 0 for dated batches and 1 for undated ones, which pushes
            // undated batches last. HAVING OnHandQty > 0 drops fully consumed batches and any
            // batch showing negative stock.
            SqlQuery = $"""
            SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, bu.`Code` AS BaseUnitCode, w.`Name` AS WarehouseName,
                   sl.`BatchNumber`, MIN(sl.`ManBatchNumber`) AS ManBatchNumber,
                   MIN(sl.`ExpiryDate`) AS ExpiryDate, MIN(sl.`BestBeforeDate`) AS BestBeforeDate,
                   COALESCE(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END), 0) AS InValue,
                   COALESCE(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` ELSE 0 END), 0) AS InCostedQty,
                   COALESCE(SUM(CASE WHEN sl.`Flow` = -1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END), 0) AS OutValue,
                   COALESCE(SUM(CASE WHEN sl.`UnitCost` IS NULL THEN sl.`Flow` * sl.`BaseQty` ELSE 0 END), 0) AS UncostedNetQty,
                   COALESCE(SUM(sl.`Flow` * sl.`BaseQty`), 0) AS OnHandQty
            FROM `TblStockLedger` sl
            INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
            INNER JOIN `TblWarehouse` w ON w.`Id` = sl.`WarehouseId`
            INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
            LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
            WHERE sl.`StockStatus` = 1 AND sl.`WarehouseId` IN @WarehouseIds AND sl.`TranDate` < @AsOfExclusive
              AND sl.`BatchNumber` IS NOT NULL AND sl.`BatchNumber` <> ''
              AND {StockItem} {ItemFilter}
            GROUP BY i.`ItemId`, i.`ItemCode`, i.`ItemName`, bu.`Code`, w.`Id`, w.`Name`, sl.`BatchNumber`
            HAVING OnHandQty > 0
            ORDER BY (MIN(sl.`ExpiryDate`) IS NULL), MIN(sl.`ExpiryDate`), i.`ItemName`;
            """;
        // Value comes from the inherited cost aggregate, as in the valuation report, and is
        // rounded to 4 places.
        var rows = (await GetDataListAsync<BatchCell>(SqlQuery, Params(filter, warehouseIds)))
            .Select(c => new BatchExpiryRow
            {
                ItemId = c.ItemId,
                ItemCode = c.ItemCode,
                ItemName = c.ItemName,
                WarehouseName = c.WarehouseName,
                BaseUnitCode = c.BaseUnitCode,
                BatchNumber = c.BatchNumber,
                ManBatchNumber = c.ManBatchNumber,
                ExpiryDate = c.ExpiryDate,
                BestBeforeDate = c.BestBeforeDate,
                OnHandQty = c.OnHandQty,
                StockValue = Math.Round(c.Value, 4)
            }).ToList();

        // Both sides of the subtraction are date-only, so DaysToExpiry counts whole days. For
        // example, an expiry 10 days after the as-of date gives 10.
        var asOf = filter.AsOfDate.Date;
        foreach (var r in rows)
        {
            r.DaysToExpiry = r.ExpiryDate.HasValue ? (r.ExpiryDate.Value.Date - asOf).Days : null;
            // Using the day counts, −1 reads "Expired", 0 reads "Expires Today", 1 to 30 read
            // "Expiring Soon" and 31 or more read "OK". A null count reads "No Expiry".
            r.ExpiryStatus = r.DaysToExpiry is null ? "No Expiry"
                : r.DaysToExpiry < 0 ? "Expired"
                : r.DaysToExpiry <= 30 ? (r.DaysToExpiry == 0 ? "Expires Today" : "Expiring Soon")
                : "OK";
        }

        // With a positive ExpiryWithinDays, such as 30, rows within 30 days are kept, expired ones
        // included because their days are negative. Batches without an expiry date are always
        // dropped by this filter, since the pattern needs a value.
        return filter.ExpiryWithinDays > 0
            ? rows.Where(r => r.DaysToExpiry is { } days && days <= filter.ExpiryWithinDays).ToList()
            : rows;
    }

    // ---- 5. Stock Movement (ledger) ----

    /// <summary>
    /// Every signed flow per item across the selected warehouses, with its source document, capped at
    /// <see cref="MaxMovementRows"/>; scoped to one item it adds an opening row and a running balance.
    /// </summary>
    public async Task<List<StockMovementRow>> GetStockMovementAsync(
        InventoryReportFilter filter, List<int> warehouseIds)
    {
        // This returns an empty list at once when no warehouses are chosen.
        if (!warehouseIds.Any()) return [];

        // The same status choice as the pivot report is used: regular stock alone, or regular plus
        // packing.
        var statuses = filter.IncludePacking
            ? new[] { 1, 2 }
            : new[] { 1 };

        // Ordering by TranDate and then Id gives one fixed chronological order. The running
        // balance below depends on that order. The LIMIT keeps the first MaxMovementRows rows in
        // that order.
        SqlQuery = $"""
            SELECT sl.`Id`, sl.`TranDate`, i.`ItemId`, i.`ItemCode`, i.`ItemName`, w.`Name` AS WarehouseName,
                   sl.`RefType`, sl.`RefTrId`, sl.`BatchNumber`, COALESCE(sl.`UnitCost`, 0) AS UnitCost, sl.`StockStatus`,
                   CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` ELSE 0 END AS QtyIn,
                   CASE WHEN sl.`Flow` = -1 THEN sl.`BaseQty` ELSE 0 END AS QtyOut,
                   {JournalDocumentNumbers.Sql("sl")} AS DocumentNo
            FROM `TblStockLedger` sl
            INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
            INNER JOIN `TblWarehouse` w ON w.`Id` = sl.`WarehouseId`
            WHERE sl.`StockStatus` IN @Statuses AND sl.`WarehouseId` IN @WarehouseIds
              AND sl.`TranDate` >= @FromDate AND sl.`TranDate` < @ToDateExclusive
              AND {StockItem} {ItemFilter}
            ORDER BY sl.`TranDate`, sl.`Id`
            LIMIT {MaxMovementRows};
            """;
        // The parameters are built inline because Statuses is needed. AsOfExclusive is not used by
        // this query.
        var rows = (await GetDataListAsync<StockMovementRow>(
            SqlQuery, new
            {
                Statuses = statuses,
                WarehouseIds = warehouseIds,
                FromDate = filter.FromDate.Date,
                ToDateExclusive = filter.ToDate.Date.AddDays(1),
                filter.ItemId,
                filter.CategoryId,
                filter.SubCategoryId
            })).ToList();

        // Scoped to one item: opening balance before the date range, then a running balance down the rows.
        if (filter.ItemId is not null && filter.ItemId > 0)
        {
            // The opening query uses the same statuses and warehouses as the row query but only
            // the item id, and it sums everything before FromDate.
            SqlQuery = """
                SELECT COALESCE(SUM(sl.`Flow` * sl.`BaseQty`), 0)
                FROM `TblStockLedger` sl
                WHERE sl.`StockStatus` IN @Statuses AND sl.`ItemId` = @ItemId AND sl.`WarehouseId` IN @WarehouseIds AND sl.`TranDate` < @FromDate;
                """;
            // COALESCE makes the sum 0 rather than NULL when the item has no earlier ledger rows.
            var opening = await GetDataSingleAsync<decimal>(SqlQuery, new
            {
                Statuses = statuses,
                WarehouseIds = warehouseIds,
                ItemId = filter.ItemId.Value,
                FromDate = filter.FromDate.Date
            });
            // When the range has no movements, `first` is null. The result is then the opening row
            // alone, with no item code or name.
            var first = rows.FirstOrDefault();
            var withRunning = new List<StockMovementRow>
            {
                new()
                {
                    // The opening row is dated at the start of the range and carries only the
                    // opening balance, with no in or out quantities.
                    TranDate = filter.FromDate.Date,
                    ItemId = filter.ItemId.Value,
                    ItemCode = first?.ItemCode,
                    ItemName = first?.ItemName,
                    RefType = "Opening",
                    DocumentNo = "Opening Balance",
                    Balance = opening
                }
            };
            // Each row's balance is the previous balance plus its net flow. For example, opening
            // 10, then in 5, gives 15, and then out 3 gives 12.
            foreach (var r in rows)
            {
                opening += r.QtyIn - r.QtyOut;
                r.Balance = opening;
                withRunning.Add(r);
            }
            return withRunning;
        }

        return rows;
    }

    // ---- 6. Reorder List ----

    /// <summary>Active items at or below their reorder level, with the shortfall and preferred vendor.</summary>
    public async Task<List<ReorderRow>> GetReorderAsync(InventoryReportFilter filter, List<int> warehouseIds)
    {
        // This returns an empty list at once when no warehouses are chosen.
        if (!warehouseIds.Any()) return [];

            // The ledger join has no date condition, so on-hand here counts every regular ledger
            // row in the chosen warehouses, and the as-of date does not apply. The LEFT JOIN keeps
            // items with no ledger rows, giving them 0 on hand, and HAVING then lists them because
            // 0 ≤ a positive level.
            SqlQuery = $"""
            SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode, i.`ReorderLevel`, v.`ClientName` AS PreferredVendor,
                   COALESCE(SUM(sl.`Flow` * sl.`BaseQty`), 0) AS OnHandQty
            FROM `TblItem` i
            INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
            LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
            LEFT JOIN `TblClient` v ON v.`Id` = i.`PreferedClientId`
            LEFT JOIN `TblStockLedger` sl ON sl.`ItemId` = i.`ItemId` AND sl.`StockStatus` = 1 AND sl.`WarehouseId` IN @WarehouseIds
            WHERE i.`TypeId` IN (2, 3) AND i.`IsActive` = 1 AND i.`ReorderLevel` > 0 
              AND (@ItemId IS NULL OR i.`ItemId` = @ItemId)
              AND (@CategoryId IS NULL OR i.`CatId` = @CategoryId)
              AND (@SubCategoryId IS NULL OR i.`SubCatId` = @SubCategoryId)
            GROUP BY i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name`, bu.`Code`, i.`ReorderLevel`, v.`ClientName`
            HAVING OnHandQty <= i.`ReorderLevel`;
            """;
        // Params is passed whole, but this query reads only the warehouse list and the three item
        // filters.
        var rows = (await GetDataListAsync<ReorderRow>(
            SqlQuery, Params(filter, warehouseIds))).ToList();

        foreach (var r in rows)
        {
            // The shortfall is level minus on-hand. For example, a level of 20 and 5 on hand give
            // 15. With negative stock, such as −3, it grows to 23.
            r.Shortfall = r.ReorderLevel - r.OnHandQty;
            r.StockStatusText = StatusText(r.OnHandQty, r.ReorderLevel);
        }

        // The biggest shortfalls come first, and ties are ordered by name.
        return rows.OrderByDescending(r => r.Shortfall).ThenBy(r => r.ItemName).ToList();
    }

    /// <summary>
    /// The reorder list broken out per chosen warehouse – one row per reorder-level item with the on-hand at each
    /// selected warehouse as of the date and their combined total. Unlike <see cref="GetReorderAsync"/>, it honours
    /// the inactive, vendor and item-type filters; an item is listed when its combined total is at or below its level.
    /// </summary>
    public async Task<ReorderByWarehouseResult> GetReorderByWarehouseAsync(
        InventoryReportFilter filter, List<int> warehouseIds)
    {
        // An empty result object is returned when no warehouses are chosen.
        if (!warehouseIds.Any()) return new ReorderByWarehouseResult();

            // This is grouped per item and warehouse. An item with no ledger rows in the chosen
            // warehouses still yields one cell, with a NULL WarehouseId and a Qty of 0, because of
            // the LEFT JOIN. The ledger is cut off at the as-of date here, unlike GetReorderAsync.
            SqlQuery = $"""
            SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode, i.`ReorderLevel`, v.`ClientName` AS PreferredVendor,
                   sl.`WarehouseId`, COALESCE(SUM(sl.`Flow` * sl.`BaseQty`), 0) AS Qty
            FROM `TblItem` i
            INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
            LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
            LEFT JOIN `TblClient` v ON v.`Id` = i.`PreferedClientId`
            LEFT JOIN `TblStockLedger` sl ON sl.`ItemId` = i.`ItemId` AND sl.`StockStatus` = 1
                 AND sl.`WarehouseId` IN @WarehouseIds AND sl.`TranDate` < @AsOfExclusive
            WHERE i.`TypeId` IN (2, 3) AND i.`ReorderLevel` > 0 
              AND (@ItemId IS NULL OR i.`ItemId` = @ItemId)
              AND (@CategoryId IS NULL OR i.`CatId` = @CategoryId)
              AND (@SubCategoryId IS NULL OR i.`SubCatId` = @SubCategoryId)
              AND (@IncludeInactive OR i.`IsActive` = 1)
              AND (@VendorId IS NULL OR i.`PreferedClientId` = @VendorId)
              AND (@ItemTypeId IS NULL OR i.`TypeId` = @ItemTypeId)
            GROUP BY i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name`, bu.`Code`, i.`ReorderLevel`, v.`ClientName`, sl.`WarehouseId`;
            """;
        // A null VendorId or ItemTypeId disables that condition in SQL. IncludeInactive false
        // keeps only active items.
        var cells = await GetDataListAsync<ReorderCell>(
            SqlQuery,
            new { WarehouseIds = warehouseIds, AsOfExclusive = filter.AsOfDate.Date.AddDays(1),
                  filter.ItemId, filter.CategoryId, filter.SubCategoryId,
                  filter.IncludeInactive, filter.VendorId, filter.ItemTypeId });

        // The warehouse cells are merged into one row per item. The per-item fields are the same
        // in every cell of a group, so they are read from the first cell.
        var rows = cells.GroupBy(c => c.ItemId).Select(g =>
        {
            // The total sums all cells, including the NULL-warehouse cell, whose quantity is 0.
            var first = g.First();
            var totalQty = g.Sum(c => c.Qty);
            // The NULL-warehouse cell and zero cells are kept out of QtyByWarehouse, so a
            // warehouse without stock shows no entry rather than a 0.
            return new ReorderWarehouseRow
            {
                ItemId = g.Key,
                ItemCode = first.ItemCode,
                ItemName = first.ItemName,
                CategoryName = first.CategoryName,
                BaseUnitCode = first.BaseUnitCode,
                PreferredVendor = first.PreferredVendor,
                ReorderLevel = first.ReorderLevel,
                QtyByWarehouse = g.Where(c => c.WarehouseId is not null && c.Qty != 0)
                    .ToDictionary(c => c.WarehouseId!.Value, c => c.Qty),
                TotalQty = totalQty,
                Shortfall = first.ReorderLevel - totalQty,
                StockStatusText = StatusText(totalQty, first.ReorderLevel)
            };
        })
        .Where(r => r.TotalQty <= r.ReorderLevel)
        // Apply ReorderStatus in C# on top of the at-or-below-level filter above.
        .Where(r => filter.ReorderStatus switch
        {
            ReorderStatusFilter.Shortfall => r.TotalQty <= 0,
            ReorderStatusFilter.LowStock => r.TotalQty > 0,
            _ => true                                  // BelowReorder – items at or below their level
        })
        .OrderByDescending(r => r.Shortfall).ThenBy(r => r.ItemName).ToList();

        // The column list is every chosen warehouse sorted by name, even ones where no listed item
        // has stock. This differs from the stock-by-warehouse pivot, which shows only warehouses
        // with stock.
        var warehouses = await GetDataListAsync<WarehouseRef>(
            "SELECT `Id`, `Name` FROM `TblWarehouse` WHERE `Id` IN @Ids ORDER BY `Name`;",
            new { Ids = warehouseIds });

        // Warehouses gives the column order, and each row's QtyByWarehouse is looked up by
        // warehouse id.
        return new ReorderByWarehouseResult { Warehouses = warehouses.ToList(), Rows = rows };
    }

    // ---- 7. Cost Layers (FIFO / moving-average breakdown) ----

    /// <summary>
    /// Unsold cost layers per item/warehouse/batch on a date – FIFO layers replayed from the ledger, or a single
    /// moving-average layer for items on that method. Negative stock (a FIFO item sold before any cost arrived)
    /// appears as one layer with negative qty and no unit cost, so on-hand always reconciles.
    /// </summary>
    public async Task<List<CostLayerRow>> GetCostLayersAsync(
        InventoryReportFilter filter, List<int> warehouseIds)
    {
        // This returns an empty list at once when no warehouses are chosen.
        if (!warehouseIds.Any()) return [];

        // The date-only as-of value is used both to choose the costing method per item and to work
        // out layer ages.
        var asOf = filter.AsOfDate.Date;
        // The rows are ordered by TranDate and then Id because the replay consumes receipts and
        // issues in this order within each item, warehouse and batch scope.
        SqlQuery = $"""
            SELECT sl.`Id`, sl.`ItemId`, sl.`WarehouseId`, sl.`BatchNumber`, sl.`Flow`, sl.`BaseQty`, sl.`UnitCost`, sl.`TranDate`,
                   sl.`RefType`, sl.`RefTrId`, sl.`RefDtlId`
            FROM `TblStockLedger` sl
            INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
            WHERE sl.`StockStatus` = 1 AND sl.`WarehouseId` IN @WarehouseIds AND sl.`TranDate` < @AsOfExclusive
              AND {StockItem} {ItemFilter}
            ORDER BY sl.`TranDate`, sl.`Id`;
            """;
        // When the ledger has no rows in scope, the method returns before any settings, item,
        // warehouse or document lookups.
        var ledger = (await GetDataListAsync<CostLedgerRow>(SqlQuery, Params(filter, warehouseIds))).ToList();
        if (!ledger.Any()) return [];

        // One connection is opened for the costing helpers, which receive it with a null second
        // argument. It is disposed when the method ends.
        using var cn = DapperConnection();
        var costing = await CostingMethodSettings.LoadAllAsync(cn, null);

        // Vendor-credit return lines, keyed by their RefDtlId, resolved to their source so the FIFO replay can
        // cost them.
        var vendorCreditSources = await StockCosting.GetVendorCreditSourceKeysAsync(
            cn, null,
            ledger.Where(r => r.Flow == -1 && r.RefType == "VendorCredit" && r.RefDtlId.HasValue)
                .Select(r => r.RefDtlId!.Value));
        // Item details are loaded once for all items in the ledger, and Row reads them by id.
        var itemIds = ledger.Select(r => r.ItemId).Distinct().ToList();
        var items = (await GetDataListAsync<ItemInfo>(
            "SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, bu.`Code` AS BaseUnitCode " +
            "FROM `TblItem` i INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId` WHERE i.`ItemId` IN @Ids;",
            new { Ids = itemIds })).ToDictionary(i => i.ItemId);
        // Warehouse names are read for the chosen ids only, and every ledger row falls within
        // those ids.
        var warehouses = (await GetDataListAsync<(int Id, string Name)>(
            "SELECT `Id`, `Name` FROM `TblWarehouse` WHERE `Id` IN @Ids;",
            new { Ids = warehouseIds })).ToDictionary(w => w.Id, w => w.Name);

        // `result` collects output rows. `layerSources` pairs each FIFO layer that came from a
        // real ledger row with that row, so the document numbers can be filled in afterwards in
        // one query.
        var result = new List<CostLayerRow>();
        var layerSources = new List<(CostLayerRow Layer, CostLedgerRow Source)>();
        // A null batch becomes "" in the key, so rows with a null batch and rows with an empty
        // batch fall into the same scope.
        foreach (var scope in ledger.GroupBy(r => (r.ItemId, r.WarehouseId, Batch: r.BatchNumber ?? "")))
        {
            var rows = scope.ToList();
            // When an item's details are missing, Row leaves the code, name and unit null instead
            // of throwing.
            var item = items.GetValueOrDefault(scope.Key.ItemId);
            // Row maps the "" batch key back to null so that unbatched layers show no batch
            // number.
            CostLayerRow Row(string method) => new()
            {
                ItemId = scope.Key.ItemId,
                ItemCode = item?.ItemCode,
                ItemName = item?.ItemName,
                BaseUnitCode = item?.BaseUnitCode,
                WarehouseName = warehouses.GetValueOrDefault(scope.Key.WarehouseId),
                BatchNumber = scope.Key.Batch == "" ? null : scope.Key.Batch,
                Method = method
            };

            // The method is decided per item at the as-of date, so an item that switched methods
            // earlier is valued under the method in force on that date.
            if (!costing.IsFifo(scope.Key.ItemId, asOf))
            {
                // A scope whose quantity nets to zero is skipped unless IncludeZero is set.
                var qty = rows.Sum(r => (decimal)r.Flow * r.BaseQty);
                if (qty == 0 && !filter.IncludeZero) continue;
                var value = StockCosting.MovingAverageValue(rows);
                var row = Row("Moving average");
                row.Source = "Average of stock on hand";
                row.Qty = qty;
                row.Value = Math.Round(value, 4);
                // The unit cost is value over quantity at 6 decimals. For example, a value of 50
                // over 4 gives 12.5. A zero quantity gives a unit cost of 0.
                row.UnitCost = qty != 0 ? Math.Round(value / qty, 6) : 0;
                result.Add(row);
                continue;
            }

            // `From` is passed to the replay as methodSince and also becomes the received date of
            // the opening layer below.
            var methodSince = costing.For(scope.Key.ItemId).From;
            var fifo = StockCosting.ReplayLayers(rows, methodSince, vendorCreditSources);
            // Each remaining layer becomes its own row, with value equal to layer quantity × unit
            // cost, rounded to 4 places.
            foreach (var (layerQty, layerCost, source) in fifo.RemainingLayers)
            {
                var row = Row("FIFO");
                row.Qty = layerQty;
                row.UnitCost = Math.Round(layerCost, 6);
                row.Value = Math.Round(layerQty * layerCost, 4);
                if (source is null)
                    // An item switching to FIFO carries its remaining moving-average value in as one layer at the
                    // old average cost – not a real receipt.
                    (row.Source, row.ReceivedDate) = ("Opening (average when FIFO started)",
                        methodSince?.Date);
                else
                {
                    // Only layers that have a source ledger row are queued for the document-number
                    // lookup.
                    row.ReceivedDate = source.TranDate.Date;
                    layerSources.Add((row, source));
                }
                // Age is whole days from receipt to the as-of date. For example, a receipt 30 days
                // before the as-of date gives 30. Layers with no received date have a null age.
                row.AgeDays = row.ReceivedDate is null ? null : (int)(asOf - row.ReceivedDate.Value).TotalDays;
                result.Add(row);
            }
            // Unmatched issues are shown as one row with a negative quantity. Its UnitCost and
            // Value are left at their defaults, so the layer quantities still add up to on-hand.
            if (fifo.ShortQty > 0)
            {
                var shortRow = Row("FIFO");
                shortRow.Source = "Negative stock (not yet covered by a receipt)";
                shortRow.Qty = -fifo.ShortQty;
                result.Add(shortRow);
            }
        }

        // Batch-resolve the receipt document numbers for all "layered" (FIFO) lines in one query (no-N+1).
        if (layerSources.Any())
        {
            // The source ids are deduplicated before the lookup, so one receipt feeding several
            // layers is queried once.
            var docNos = (await GetDataListAsync<(long Id, string DocumentNo)>(
                $"SELECT sl.`Id`, {JournalDocumentNumbers.Sql("sl")} AS DocumentNo FROM `TblStockLedger` sl WHERE sl.`Id` IN @Ids;",
                new { Ids = layerSources.Select(s => s.Source.Id).Distinct().ToList() }))
                .ToDictionary(n => n.Id, n => n.DocumentNo);
            // When a ledger id has no document number, the source falls back to the reference type
            // and id.
            foreach (var (layer, source) in layerSources)
                layer.Source = docNos.GetValueOrDefault(source.Id) ?? $"{source.RefType} #{source.RefTrId}";
        }

        // A null ReceivedDate sorts as DateTime.MinValue, so negative-stock rows come first within
        // an item, warehouse and batch.
        return result
            .OrderBy(r => r.ItemName).ThenBy(r => r.WarehouseName).ThenBy(r => r.BatchNumber)
            .ThenBy(r => r.ReceivedDate ?? DateTime.MinValue)
            .ToList();
    }

    // ---- 8. Stock Value vs GL ----

    /// <summary>
    /// Ledger stock value per (item asset account × warehouse branch × item) beside the GL balance summed from
    /// <c>TblJournalEntry</c>, never read from <c>TblAccount</c>. GL lines without an item show as unlinked rows;
    /// when an item or category filter is set, only item-linked GL lines count.
    /// </summary>
    public async Task<List<StockGlRow>> GetStockVsGlAsync(
        InventoryReportFilter filter, List<int> warehouseIds)
    {
        // This returns an empty list at once when no warehouses are chosen.
        if (!warehouseIds.Any()) return [];

        // These parameters feed only the stock query. The other queries build their own.
        var p = Params(filter, warehouseIds);

            // Cells are grouped per warehouse in SQL and then merged per asset account, branch and
            // item in C#, so warehouses that share a branch add together.
            SqlQuery = $"""
            SELECT i.`ItemId`, i.`AccIdAsset`, w.`BranchId`,
                   COALESCE(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END), 0) AS InValue,
                   COALESCE(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` ELSE 0 END), 0) AS InCostedQty,
                   COALESCE(SUM(CASE WHEN sl.`Flow` = -1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END), 0) AS OutValue,
                   COALESCE(SUM(CASE WHEN sl.`UnitCost` IS NULL THEN sl.`Flow` * sl.`BaseQty` ELSE 0 END), 0) AS UncostedNetQty,
                   COALESCE(SUM(sl.`Flow` * sl.`BaseQty`), 0) AS OnHandQty
            FROM `TblStockLedger` sl
            INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
            INNER JOIN `TblWarehouse` w ON w.`Id` = sl.`WarehouseId`
            WHERE sl.`WarehouseId` IN @WarehouseIds AND sl.`TranDate` < @AsOfExclusive AND {StockItem} {ItemFilter}
            GROUP BY i.`ItemId`, i.`AccIdAsset`, w.`BranchId`, sl.`WarehouseId`;
            """;
        // Value comes from the inherited cost aggregate, as in the valuation report.
        var stockCells = (await GetDataListAsync<StockValueCell>(SqlQuery, p));
        // AccIdAsset is nullable, so stock for items with no asset account keeps a null account in
        // its key.
        var stock = stockCells
            .GroupBy(c => (c.AccIdAsset, c.BranchId, c.ItemId))
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Value));

        // Branches of the chosen warehouses, to scope the GL query.
        var branchIds = (await GetDataListAsync<int>(
            "SELECT DISTINCT `BranchId` FROM `TblWarehouse` WHERE `Id` IN @WarehouseIds;",
            new { WarehouseIds = warehouseIds })).ToList();

        // The GL is scoped to every asset account used by any item, not only the accounts of items
        // in scope.
        var accounts = (await GetDataListAsync<(int Id, string? AccName, string? AccNumber)>(
            "SELECT a.`Id`, a.`AccName`, a.`AccNumber` FROM `TblAccount` a " +
            "WHERE a.`Id` IN (SELECT DISTINCT `AccIdAsset` FROM `TblItem` WHERE `AccIdAsset` IS NOT NULL);"))
            .ToDictionary(a => a.Id);

        // When scoped, only GL lines linked to an item that passes the item filter are counted.
        // Otherwise, lines with no item are included and become the unlinked rows.
        var scoped = filter.ItemId is not null || filter.CategoryId is not null || filter.SubCategoryId is not null;
        var glSql = $"""
            SELECT je.`AccId`, je.`BranchId`, je.`ItemId`, SUM(je.`DrAmount` - je.`CrAmount`) AS Amount
            FROM `TblJournalEntry` je
            LEFT JOIN `TblItem` i ON i.`ItemId` = je.`ItemId`
            WHERE je.`AccId` IN @AccIds AND je.`BranchId` IN @BranchIds AND je.`TranDate` < @AsOfExclusive
              {(scoped ? $"AND je.`ItemId` IS NOT NULL {ItemFilter}" : string.Empty)}
            GROUP BY je.`AccId`, je.`BranchId`, je.`ItemId`;
            """;
        // DefaultIfEmpty(0) makes sure each IN list has at least one value. The key's AccId is
        // made nullable so it matches the stock keys when the two are merged.
        var gl = (await GetDataListAsync<(int AccId, int BranchId, int? ItemId, decimal Amount)>(
            glSql,
            new
            {
                AccIds = accounts.Keys.ToList().DefaultIfEmpty(0).ToList(),
                BranchIds = branchIds.DefaultIfEmpty(0).ToList(),
                AsOfExclusive = filter.AsOfDate.Date.AddDays(1),
                filter.ItemId,
                filter.CategoryId,
                filter.SubCategoryId
            }))
            .ToDictionary(g => (AccId: (int?)g.AccId, g.BranchId, g.ItemId), g => g.Amount);

        // Stock keys are cast to the GL key shape, and Union removes duplicates. A combination
        // found on both sides therefore gives one row with both figures.
        var keys = stock.Keys.Select(k => (AccId: (int?)k.Item1, k.Item2, ItemId: (int?)k.Item3))
            .Union(gl.Keys)
            .ToList();

        // DefaultIfEmpty(0) again keeps the IN list non-empty when every key is unlinked.
        var itemIds = keys.Where(k => k.ItemId is not null).Select(k => k.ItemId!.Value).Distinct().DefaultIfEmpty(0).ToList();
        var items = (await GetDataListAsync<(int ItemId, string? ItemCode, string? ItemName)>(
            "SELECT `ItemId`, `ItemCode`, `ItemName` FROM `TblItem` WHERE `ItemId` IN @Ids;", new { Ids = itemIds }))
            .ToDictionary(i => i.ItemId);
        // Every branch is loaded, and the names are looked up by each key's branch id.
        var branches = (await GetDataListAsync<(int Id, string? Name)>("SELECT `Id`, `Name` FROM `TblBranch`;"))
            .ToDictionary(b => b.Id, b => b.Name);

        // Each key becomes one row. A null account means stock for items with no asset account,
        // and a null item means an unlinked GL row, whose stock value is 0.
        return keys.Select(k =>
        {
            // When a lookup misses, `default` yields a tuple with null names, and the labels then
            // fall back to "Account #id" or "Item #id".
            var acct = k.AccId is not null ? accounts.GetValueOrDefault(k.AccId.Value) : default;
            var item = k.ItemId is not null ? items.GetValueOrDefault(k.ItemId.Value) : default;
            return new StockGlRow
            {
                AccountName = k.AccId is not null ? acct.AccName ?? $"Account #{k.AccId}" : "(item has no inventory account)",
                AccountNumber = acct.AccNumber,
                BranchName = branches.GetValueOrDefault(k.Item2),
                ItemId = k.ItemId,
                ItemCode = item.ItemCode,
                ItemName = k.ItemId is not null ? item.ItemName ?? $"Item #{k.ItemId}" : null,
                IsUnlinked = k.ItemId is null,
                StockValue = Math.Round(k.ItemId is not null ? stock.GetValueOrDefault((k.AccId, k.Item2, k.ItemId.Value)) : 0, 2),
                GlBalance = Math.Round(gl.GetValueOrDefault(k), 2)
            };
        })
        .Where(r => r.StockValue != 0 || r.GlBalance != 0)
        .Where(r => !filter.OnlyDifferences || Math.Abs(r.Difference) >= 0.01m)
        .OrderBy(r => r.AccountName).ThenBy(r => r.BranchName).ThenBy(r => r.IsUnlinked).ThenBy(r => r.ItemName)
        .ToList();
    }

    /// <summary>One warehouse × item cell from the all-status pivot query, bucketed into Regular or Packing.</summary>
    private class WarehouseCell
    {
        /// <summary>
        /// These cell fields bind to the columns of the stock-by-warehouse query by name.
        /// </summary>
        public int ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public string? CategoryName { get; set; }
        public string? BaseUnitCode { get; set; }
        public int WarehouseId { get; set; }
        public string? WarehouseName { get; set; }
        /// <summary>
        /// This holds 1 for regular cells or 2 for packing cells, which is how the method buckets
        /// them.
        /// </summary>
        public int StockStatus { get; set; }
        public decimal Qty { get; set; }
    }

    /// <summary>One item × warehouse × batch cell from the batch-expiry query.</summary>
    private class BatchCell : StockPostingHelper.CostAggregate
    {
        /// <summary>
        /// Only the descriptive columns are declared here. The cost columns bind to the inherited
        /// aggregate.
        /// </summary>
        public int ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public string? BaseUnitCode { get; set; }
        public string? WarehouseName { get; set; }
        /// <summary>
        /// The query excludes null and empty batch numbers, so this is always set.
        /// </summary>
        public string? BatchNumber { get; set; }
        public string? ManBatchNumber { get; set; }
        /// <summary>
        /// This is the earliest expiry recorded for the batch. It is null when no row of the batch
        /// has one.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }
        public DateTime? BestBeforeDate { get; set; }
    }

    /// <summary>One item × warehouse cell from the Inventory Valuation query.</summary>
    private class ValuationCell : StockPostingHelper.CostAggregate
    {
        /// <summary>
        /// WarehouseId is read only to match the SQL grouping. The method merges cells by ItemId.
        /// </summary>
        public int ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public string? CategoryName { get; set; }
        public string? BaseUnitCode { get; set; }
        public int WarehouseId { get; set; }
    }

    /// <summary>One item × warehouse cell from the reorder query.</summary>
    private class ReorderCell
    {
        /// <summary>
        /// Each cell is one item in one warehouse, or the single placeholder cell for an item with
        /// no ledger rows.
        /// </summary>
        public int ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public string? CategoryName { get; set; }
        public string? BaseUnitCode { get; set; }
        public decimal ReorderLevel { get; set; }
        public string? PreferredVendor { get; set; }
        /// <summary>
        /// This is null for the LEFT JOIN placeholder cell of an item with no ledger rows in the
        /// chosen warehouses.
        /// </summary>
        public int? WarehouseId { get; set; }
        public decimal Qty { get; set; }
    }

    /// <summary>One item's code/name and base unit (unit code resolved once, no-N+1).</summary>
    private class ItemInfo
    {
        /// <summary>
        /// This is the dictionary key used to look up item details while building cost-layer rows.
        /// </summary>
        public int ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public string? BaseUnitCode { get; set; }
    }

    /// <summary>One item×account×branch stock-value row from the Stock vs GL query.</summary>
    private class StockValueCell : StockPostingHelper.CostAggregate
    {
        /// <summary>
        /// Cells are combined per AccIdAsset, BranchId and ItemId into the stock side of the
        /// comparison.
        /// </summary>
        public int ItemId { get; set; }
        /// <summary>
        /// This is null for items without an asset account. Such stock is shown against "(item has
        /// no inventory account)".
        /// </summary>
        public int? AccIdAsset { get; set; }
        public int BranchId { get; set; }
    }
}
