/*
 * Builds the production and packing reports by running SQL against the build-assembly,
 * packing-record and stock-ledger tables, then finishing derived figures such as unit costs,
 * variances and waiting days in memory. Every public method follows the same order: it returns an
 * empty list when no warehouses are given, sets SqlQuery, runs it through GetDataListAsync with
 * the parameters from Params, and post-processes the rows. The shared WHERE fragments and the pack
 * lookup are spliced into each query as text, so their table aliases must match the query that
 * uses them. GetPackingByStaffAsync is the only method that calls another report, grouping the
 * packing register in memory.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.ProductionReportRepo
{
    /// <summary>
    /// The reports of both production modules.
    ///
    ///   Material list      BOM quantity against actual, and therefore the variance.
    ///   Input and output   which ingredient and which item, with the package pack applied.
    ///   By staff           both dimensions, production staff and packing staff.
    ///   Cost               what went in and what each unit cost to make.
    ///   Waiting packing    pre-pack stock and how long it has waited.
    /// </summary>
    public class ProductionReportRepository : MasterBase, IProductionReportRepository
    {
        /// <summary>
        /// Hands the tenant context to the base class, which supplies the SqlQuery property and
        /// GetDataListAsync used by every report below.
        /// </summary>
        public ProductionReportRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// Spliced into SQL inside single quotes and also used as an in-memory fallback, so it must
        /// stay free of quote characters.
        /// </summary>
        private const string NotAssigned = "(Not assigned)";

        private const string BuildFilter = @"
ba.`WarehouseId` IN @WarehouseIds
  AND ba.`VchDateTime` >= @FromDate AND ba.`VchDateTime` < @ToDateExclusive
  AND (@ItemId IS NULL OR ba.`ItemToProduceId` = @ItemId)
  AND (@StaffId IS NULL OR ba.`ProductionStaffId` = @StaffId)";
        /// <summary>
        /// Requires the packing table to be aliased pr and only admits records with Status 1;
        /// unlike the assembly reports, packing queries have no caller-chosen status filter.
        /// </summary>
        private const string PackingFilter = @"
pr.`Status` = 1
  AND pr.`WarehouseId` IN @WarehouseIds
  AND pr.`VchDateTime` >= @FromDate AND pr.`VchDateTime` < @ToDateExclusive
  AND (@ItemId IS NULL OR pr.`ItemId` = @ItemId)
  AND (@StaffId IS NULL OR pr.`PackingStaffId` = @StaffId)";

        /// <summary>
        /// The at cost view of a packing record, read from the two ledger rows the module
        /// wrote for it.
        ///
        /// The production side is the pre-pack row (StockStatus 2) flowing out; the packed
        /// side is the available row (StockStatus 1) flowing in. The unit cost of each is
        /// taken from the ledger row itself. MAX picks the single row of each kind, and a
        /// missing row reads as zero.
        /// </summary>
        private const string PackingCostColumns = @"
       COALESCE((SELECT MAX(sl.`UnitCost`) FROM `TblStockLedger` sl
                 WHERE sl.`RefType` = 'PackingRecord' AND sl.`RefTrId` = pr.`Id` AND sl.`ItemId` = pr.`ItemId`
                   AND sl.`Flow` = -1 AND sl.`StockStatus` = 2), 0) AS ProductionUnitCost,
       COALESCE((SELECT MAX(sl.`UnitCost`) FROM `TblStockLedger` sl
                 WHERE sl.`RefType` = 'PackingRecord' AND sl.`RefTrId` = pr.`Id` AND sl.`ItemId` = pr.`ItemId`
                   AND sl.`Flow` = 1 AND sl.`StockStatus` = 1), 0) AS PackedUnitCost";

        /// <summary>
        /// The pack of a unit for an item, so quantities can be summed in the base unit.
        /// </summary>
        private static string PackOf(string itemIdColumn, string unitIdColumn)
            => $"COALESCE((SELECT MAX(iu.`Pack`) FROM `TblItemUnit` iu WHERE iu.`ItemId` = {itemIdColumn} AND iu.`UnitId` = {unitIdColumn}), 1)";

        private static object Params(ProductionReportFilter f, List<int> warehouseIds) => new
        {
            WarehouseIds = warehouseIds,
            FromDate = f.FromDate.Date,
            ToDateExclusive = f.ToDate.Date.AddDays(1),
            f.ItemId,
            f.StaffId,
            f.Status,
            Assembled = 2
        };

        /// <summary>
        /// Returns null instead of dividing by zero; otherwise, for example, part 3 and whole 40
        /// give 7.5, and part -1 and whole 3 give -33.33.
        /// </summary>
        private static decimal? Percent(decimal part, decimal whole)
            => whole == 0 ? null : Math.Round(part / whole * 100, 2);

        // =====================================================================
        // MATERIAL LIST
        // =====================================================================

        public async Task<List<ProductionRegisterRow>> GetProductionRegisterAsync(ProductionReportFilter filter, List<int> warehouseIds)
        {
            // Returns before any SQL is built, so no query ever runs with an empty warehouse IN
            // list.
            if (!warehouseIds.Any()) return new List<ProductionRegisterRow>();

            // Lists runs of every status unless @Status is set; MaterialCost sums the run's detail
            // costs through a correlated subquery and is 0 for a run with no detail lines.
            SqlQuery = @"
SELECT ba.`Id`, ba.`VchDateTime`, ba.`FullVchNo`, ba.`Status`, i.`ItemId`, i.`ItemCode`, i.`ItemName`,
       bm.`Name` AS BOMName, w.`Name` AS WarehouseName, COALESCE(e.`Name`, '" + NotAssigned + @"') AS StaffName,
       ba.`OutputQty`, u.`Code` AS OutputUnitCode,
       COALESCE((SELECT SUM(d.`Cost`) FROM `TblBuildAssemblyDetail` d WHERE d.`BuildAssemblyId` = ba.`Id`), 0) AS MaterialCost
FROM `TblBuildAssembly` ba
INNER JOIN `TblItem` i ON i.`ItemId` = ba.`ItemToProduceId`
LEFT JOIN `TblBOMMaster` bm ON bm.`Id` = ba.`BOMId`
LEFT JOIN `TblWarehouse` w ON w.`Id` = ba.`WarehouseId`
LEFT JOIN `TblUnits` u ON u.`Id` = ba.`OutputUnitId`
LEFT JOIN `TblEmployee` e ON e.`Id` = ba.`ProductionStaffId`
WHERE " + BuildFilter + @"
  AND (@Status IS NULL OR ba.`Status` = @Status)
ORDER BY ba.`VchDateTime`, ba.`VchNo`;";

            var rows = (await GetDataListAsync<ProductionRegisterRow>(SqlQuery, Params(filter, warehouseIds))).ToList();

            // MaterialCost 120 over OutputQty 8 gives UnitCost 15; zero or negative output yields
            // 0 rather than a division error.
            foreach (var r in rows)
            {
                // Unrecognised status numbers come out as the number itself, as Enum.ToString does
                // for undefined values.
                r.StatusText = ((BuildAssemblyStatus)r.Status).ToString();
                // Only a made run has a cost worth quoting.
                r.UnitCost = r.OutputQty > 0 ? r.MaterialCost / r.OutputQty : 0;
            }

            return rows;
        }

        // =====================================================================
        // INPUT AND OUTPUT, AND PRODUCTION BY STAFF
        // =====================================================================

        public async Task<List<ProductionSummaryRow>> GetProductionSummaryAsync(ProductionReportFilter filter, List<int> warehouseIds)
        {
            if (!warehouseIds.Any()) return new List<ProductionSummaryRow>();

            // Detail costs are pre-summed per run in the derived table dc, so the join keeps one
            // row per run and COUNT(*) counts runs without multiplying output. Output is converted
            // to base units by the unit's pack, defaulting to 1: 3 boxes with pack 12 count as 36.
            SqlQuery = @"
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode,
       COUNT(*) AS Runs,
       SUM(ba.`OutputQty` * " + PackOf("ba.`ItemToProduceId`", "ba.`OutputUnitId`") + @") AS OutputQty,
       COALESCE(SUM(dc.`Cost`), 0) AS MaterialCost,
       MAX(ba.`VchDateTime`) AS LastProduced
FROM `TblBuildAssembly` ba
INNER JOIN `TblItem` i ON i.`ItemId` = ba.`ItemToProduceId`
LEFT JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
LEFT JOIN (SELECT `BuildAssemblyId`, SUM(`Cost`) AS Cost FROM `TblBuildAssemblyDetail` GROUP BY `BuildAssemblyId`) dc ON dc.`BuildAssemblyId` = ba.`Id`
LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
WHERE ba.`Status` = @Assembled AND " + BuildFilter + @"
GROUP BY i.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name`, bu.`Code`
ORDER BY i.`ItemName`;";

            var rows = (await GetDataListAsync<ProductionSummaryRow>(SqlQuery, Params(filter, warehouseIds))).ToList();
            // Divides cost by base-unit output, e.g. 180 over 36 gives 5; zero output gives 0.
            foreach (var r in rows)
                r.AverageUnitCost = r.OutputQty > 0 ? r.MaterialCost / r.OutputQty : 0;

            return rows;
        }

        public async Task<List<StaffOutputRow>> GetProductionByStaffAsync(ProductionReportFilter filter, List<int> warehouseIds)
        {
            if (!warehouseIds.Any()) return new List<StaffOutputRow>();

            // Grouped by staff and item, with dc keeping one row per run as in the summary; runs
            // with no staff form one group, and ORDER BY on the IS NULL test puts that group last
            // because it evaluates to 1 there and 0 elsewhere.
            SqlQuery = @"
SELECT ba.`ProductionStaffId` AS StaffId, COALESCE(e.`Name`, '" + NotAssigned + @"') AS StaffName,
       i.`ItemId`, i.`ItemCode`, i.`ItemName`, bu.`Code` AS BaseUnitCode,
       COUNT(*) AS Runs,
       SUM(ba.`OutputQty` * " + PackOf("ba.`ItemToProduceId`", "ba.`OutputUnitId`") + @") AS Qty,
       COALESCE(SUM(dc.`Cost`), 0) AS Cost
FROM `TblBuildAssembly` ba
INNER JOIN `TblItem` i ON i.`ItemId` = ba.`ItemToProduceId`
LEFT JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
LEFT JOIN (SELECT `BuildAssemblyId`, SUM(`Cost`) AS Cost FROM `TblBuildAssemblyDetail` GROUP BY `BuildAssemblyId`) dc ON dc.`BuildAssemblyId` = ba.`Id`
LEFT JOIN `TblEmployee` e ON e.`Id` = ba.`ProductionStaffId`
WHERE ba.`Status` = @Assembled AND " + BuildFilter + @"
GROUP BY ba.`ProductionStaffId`, e.`Name`, i.`ItemId`, i.`ItemCode`, i.`ItemName`, bu.`Code`
ORDER BY (ba.`ProductionStaffId` IS NULL), e.`Name`, i.`ItemName`;";

            // Rows are returned as the query computed them, with no further figures added.
            return (await GetDataListAsync<StaffOutputRow>(SqlQuery, Params(filter, warehouseIds))).ToList();
        }

        // =====================================================================
        // COST AND VARIANCE
        // =====================================================================

        public async Task<List<MaterialConsumptionRow>> GetMaterialConsumptionAsync(ProductionReportFilter filter, List<int> warehouseIds)
        {
            if (!warehouseIds.Any()) return new List<MaterialConsumptionRow>();

            // The pack is looked up per detail line using that line's own unit, so one material
            // entered in different units still sums in base units.
            var pack = PackOf("d.`ItemId`", "d.`UnitId`");
            // COUNT(DISTINCT) is needed because one run can hold several lines of the same
            // material; Cost is summed as stored, and HAVING drops materials whose standard and
            // actual totals are both zero.
            SqlQuery = @"
SELECT m.`ItemId`, m.`ItemCode`, m.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode,
       COUNT(DISTINCT ba.`Id`) AS Runs,
       SUM(d.`BOMQty` * " + pack + @") AS StandardQty,
       SUM(d.`ActualQty` * " + pack + @") AS ActualQty,
       SUM(d.`Cost`) AS Cost
FROM `TblBuildAssemblyDetail` d
INNER JOIN `TblBuildAssembly` ba ON ba.`Id` = d.`BuildAssemblyId`
INNER JOIN `TblItem` m ON m.`ItemId` = d.`ItemId`
LEFT JOIN `TblUnits` bu ON bu.`Id` = m.`BaseUnitId`
LEFT JOIN `TblItemCategory` cat ON cat.`Id` = m.`CatId`
WHERE ba.`Status` = @Assembled AND " + BuildFilter + @"
GROUP BY m.`ItemId`, m.`ItemCode`, m.`ItemName`, cat.`Name`, bu.`Code`
HAVING StandardQty <> 0 OR ActualQty <> 0
ORDER BY m.`ItemName`;";

            var rows = (await GetDataListAsync<MaterialConsumptionRow>(SqlQuery, Params(filter, warehouseIds))).ToList();
            foreach (var r in rows)
            {
                // Positive means more was used than the BOM called for: standard 100 and actual
                // 104 give 4 and 4%.
                r.VarianceQty = r.ActualQty - r.StandardQty;
                // No BOM line means a standard of zero, so there is no percentage to quote.
                r.VariancePercent = Percent(r.VarianceQty, r.StandardQty);
            }

            return rows;
        }

        public async Task<List<ProductionVarianceRow>> GetProductionVarianceAsync(ProductionReportFilter filter, List<int> warehouseIds)
        {
            if (!warehouseIds.Any()) return new List<ProductionVarianceRow>();

            // One row per detail line in the line's own unit, with no pack conversion, ordered by
            // run and then line number.
            SqlQuery = @"
SELECT ba.`Id` AS BuildAssemblyId, ba.`VchDateTime`, ba.`FullVchNo`, p.`ItemName` AS ProductName,
       COALESCE(e.`Name`, '(Not assigned)') AS StaffName,
       m.`ItemId` AS MaterialId, m.`ItemCode` AS MaterialCode, m.`ItemName` AS MaterialName, u.`Code` AS UnitCode,
       d.`BOMQty`, d.`ActualQty`, d.`Cost`
FROM `TblBuildAssemblyDetail` d
INNER JOIN `TblBuildAssembly` ba ON ba.`Id` = d.`BuildAssemblyId`
INNER JOIN `TblItem` p ON p.`ItemId` = ba.`ItemToProduceId`
INNER JOIN `TblItem` m ON m.`ItemId` = d.`ItemId`
LEFT JOIN `TblUnits` u ON u.`Id` = d.`UnitId`
LEFT JOIN `TblEmployee` e ON e.`Id` = ba.`ProductionStaffId`
WHERE ba.`Status` = @Assembled AND " + BuildFilter + @"
ORDER BY ba.`VchDateTime`, ba.`VchNo`, d.`LineNo`;";

            var rows = (await GetDataListAsync<ProductionVarianceRow>(SqlQuery, Params(filter, warehouseIds))).ToList();

            foreach (var r in rows)
            {
                // BOMQty 10, ActualQty 12 and Cost 30 give variance 2, 20%, and a run unit cost of
                // 2.5, so VarianceCost is 5; a line with ActualQty 0 gets VarianceCost 0 even when
                // its quantity variance is not zero.
                r.VarianceQty = r.ActualQty - r.BOMQty;
                r.VariancePercent = Percent(r.VarianceQty, r.BOMQty);
                // The variance priced at the material's unit cost in this run.
                r.VarianceCost = r.ActualQty != 0 ? Math.Round(r.VarianceQty * r.Cost / r.ActualQty, 4) : 0;
            }

            // The OnlyVariances filter is applied in memory after the figures are computed, so the
            // query still loads every line.
            return filter.OnlyVariances
                ? rows.Where(r => r.VarianceQty != 0).ToList()
                : rows;
        }

        // =====================================================================
        // PACKING
        // =====================================================================

        public async Task<List<PackingRegisterRow>> GetPackingRegisterAsync(ProductionReportFilter filter, List<int> warehouseIds)
        {
            if (!warehouseIds.Any()) return new List<PackingRegisterRow>();

            // The derived table bx takes one expiry per item and batch from root-batch ledger
            // rows, using MAX so the join cannot duplicate a packing record; the cost columns come
            // from PackingCostColumns and read 0 when their ledger row is absent.
            SqlQuery = @"
SELECT pr.`Id`, pr.`VchDateTime`, i.`ItemId`, i.`ItemCode`, i.`ItemName`, bu.`Code` AS BaseUnitCode,
       pr.`BatchNumber`, bx.`ExpiryDate`, bom.`Name` AS PackageBOMName, w.`Name` AS WarehouseName,
       pr.`PackingStaffId` AS StaffId, COALESCE(e.`Name`, '" + NotAssigned + @"') AS StaffName, pr.`PackedQty`,
       " + PackingCostColumns + @"
FROM `TblPackingRecord` pr
INNER JOIN `TblItem` i ON i.`ItemId` = pr.`ItemId`
LEFT JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
LEFT JOIN `TblBOMMaster` bom ON bom.`Id` = pr.`PackageBOMId`
LEFT JOIN `TblWarehouse` w ON w.`Id` = pr.`WarehouseId`
LEFT JOIN `TblEmployee` e ON e.`Id` = pr.`PackingStaffId`
LEFT JOIN (
    SELECT `ItemId`, `BatchNumber`, MAX(`ExpiryDate`) AS ExpiryDate
    FROM `TblStockLedger`
    WHERE `IsRootBatch` = 1 AND `BatchNumber` IS NOT NULL
    GROUP BY `ItemId`, `BatchNumber`
) bx ON bx.`ItemId` = pr.`ItemId` AND bx.`BatchNumber` = pr.`BatchNumber`
WHERE " + PackingFilter + @"
ORDER BY pr.`VchDateTime`, pr.`Id`;";

            var rows = (await GetDataListAsync<PackingRegisterRow>(SqlQuery, Params(filter, warehouseIds))).ToList();

            foreach (var r in rows)
            {
                // The packaging layer this record added over the raw output, and what both
                // figures are worth on a line of this size.
                r.PackagingUnitCost = r.PackedUnitCost - r.ProductionUnitCost;
                // Production cost 4.0, packed cost 4.6 and 100 packed give PackagingUnitCost 0.6,
                // PackagingCost 60 and PackedValue 460; when the production ledger row is missing
                // its cost reads 0, so the whole packed cost counts as packaging.
                r.PackagingCost = Math.Round(r.PackedQty * r.PackagingUnitCost, 4);
                r.PackedValue = Math.Round(r.PackedQty * r.PackedUnitCost, 4);
            }

            return rows;
        }

        public async Task<List<StaffOutputRow>> GetPackingByStaffAsync(ProductionReportFilter filter, List<int> warehouseIds)
        {
            if (!warehouseIds.Any()) return new List<StaffOutputRow>();

            // Built from the register rather than its own query, so crew totals use exactly the
            // register's packaging costs and filters.
            var register = await GetPackingRegisterAsync(filter, warehouseIds);

            // Grouping by the nullable StaffId gathers unassigned records into one group per item,
            // and ordering on the negated HasValue puts those groups last because false sorts
            // before true.
            return register
                .GroupBy(r => new { r.StaffId, r.ItemId })
                .Select(g => new StaffOutputRow
                {
                    StaffId = g.Key.StaffId,
                    StaffName = g.First().StaffName ?? NotAssigned,
                    ItemId = g.Key.ItemId,
                    ItemCode = g.First().ItemCode,
                    ItemName = g.First().ItemName,
                    BaseUnitCode = g.First().BaseUnitCode,
                    Runs = g.Count(),
                    Qty = g.Sum(r => r.PackedQty),
                    // The packaging this crew added.
                    Cost = g.Sum(r => r.PackagingCost)
                })
                .OrderBy(r => !r.StaffId.HasValue)
                .ThenBy(r => r.StaffName)
                .ThenBy(r => r.ItemName)
                .ToList();
        }

        public async Task<List<PackagingConsumptionRow>> GetPackagingConsumptionAsync(ProductionReportFilter filter, List<int> warehouseIds)
        {
            if (!warehouseIds.Any()) return new List<PackagingConsumptionRow>();

            // Quantities are summed per material and unit code without pack conversion, so a
            // material consumed in two units appears as two rows; COUNT(DISTINCT) counts packing
            // records rather than detail lines.
            SqlQuery = @"
SELECT m.`ItemId`, m.`ItemCode`, m.`ItemName`, u.`Code` AS UnitCode,
       COUNT(DISTINCT pr.`Id`) AS Packings, SUM(d.`ConsumedQty`) AS ConsumedQty
FROM `TblPackingRecordDetail` d
INNER JOIN `TblPackingRecord` pr ON pr.`Id` = d.`PackingRecordId`
INNER JOIN `TblItem` m ON m.`ItemId` = d.`ItemId`
LEFT JOIN `TblUnits` u ON u.`Id` = d.`UnitId`
WHERE " + PackingFilter + @"
GROUP BY m.`ItemId`, m.`ItemCode`, m.`ItemName`, u.`Code`
HAVING ConsumedQty <> 0
ORDER BY m.`ItemName`;";

            return (await GetDataListAsync<PackagingConsumptionRow>(SqlQuery, Params(filter, warehouseIds))).ToList();
        }

        public async Task<List<AwaitingPackingRow>> GetAwaitingPackingAsync(ProductionReportFilter filter, List<int> warehouseIds)
        {
            if (!warehouseIds.Any()) return new List<AwaitingPackingRow>();

            // Pre-pack stock is held on the ledger rows under its own stock status.
            SqlQuery = @"
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, bu.`Code` AS BaseUnitCode, w.`Name` AS WarehouseName, sl.`BatchNumber`,
       MIN(sl.`ExpiryDate`) AS ExpiryDate,
       MIN(CASE WHEN sl.`Flow` = 1 THEN sl.`TranDate` END) AS ProducedDate,
       SUM(sl.`Flow` * sl.`BaseQty`) AS Qty,
       COALESCE(SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` * COALESCE(sl.`UnitCost`, 0) END)
                / NULLIF(SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` END), 0), 0) AS UnitCost
FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
LEFT JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
LEFT JOIN `TblWarehouse` w ON w.`Id` = sl.`WarehouseId`
WHERE sl.`StockStatus` = 2 AND sl.`WarehouseId` IN @WarehouseIds
  AND (@ItemId IS NULL OR sl.`ItemId` = @ItemId)
GROUP BY i.`ItemId`, i.`ItemCode`, i.`ItemName`, bu.`Code`, sl.`WarehouseId`, w.`Name`, sl.`BatchNumber`
HAVING Qty > 0
ORDER BY ProducedDate, i.`ItemName`;";

            // The query nets all pre-pack ledger movements per item, warehouse and batch, using
            // only the warehouse and item filters, and keeps positive balances. ProducedDate is
            // the earliest inflow and UnitCost the quantity-weighted inflow average: 10 at 3 and
            // 30 at 5 give 180 / 40 = 4.5.
            var rows = (await GetDataListAsync<AwaitingPackingRow>(SqlQuery, Params(filter, warehouseIds))).ToList();

            // Taken once so every row is measured against the same day; only calendar dates are
            // compared, so stock produced late yesterday shows 1 day, and rows with no inflow get
            // null.
            var today = DateTime.Today;
            foreach (var r in rows)
            {
                r.DaysWaiting = r.ProducedDate.HasValue ? (today - r.ProducedDate.Value.Date).Days : null;
                // Balance times average inflow cost, e.g. 40 at 4.5 gives 180.
                r.Value = Math.Round(r.Qty * r.UnitCost, 4);
            }

            return rows;
        }
    }
}
