/*
 * Builds three stock reports from the stock ledger with parameterised SQL run through the
 * inherited GetDataListAsync, and each method first assigns the shared SqlQuery property and then
 * passes it with an anonymous parameter object. The summary and batch reports get on-hand quantity
 * by adding inbound (Flow 1) base quantities and subtracting outbound (Flow -1) ones. They value
 * stock in SQL and then work out each row's average cost in C#. The ledger report returns raw
 * movement lines, newest first.
 */
using System.Linq;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.StockReportRepo
{
    public class StockReportRepository(ITenantContext tenantContext)
        : MasterBase(tenantContext), IStockReportRepository
    {
        /// <summary>
        /// Lists every item and warehouse pair whose net quantity is not zero, so negative balances
        /// are kept. The CROSS JOIN with a LEFT JOIN to the ledger pairs each item with each
        /// warehouse before filtering. StockValue is costed inflow value minus costed outflow
        /// value, plus the net quantity of uncosted lines priced at the weighted inflow cost. For
        /// example, 10 in at 5, 4 out at 5 and 2 uncosted out give 50 − 20 + (−2 × 5) = 20 on 4
        /// units.
        /// </summary>
        public async Task<IEnumerable<StockSummaryRow>> GetStockSummaryAsync(
            int? itemId, int? warehouseId, int? categoryId, int? subCategoryId = null)
        {
            SqlQuery = @"
SELECT
    i.`ItemId`, i.`ItemCode`, i.`ItemName`, i.`TrackingMethod`,
    w.`Id` AS WarehouseId, w.`Name` AS WarehouseName,
    bu.`Code` AS BaseUnitCode,
    COALESCE(SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` WHEN sl.`Flow` = -1 THEN -sl.`BaseQty` ELSE 0 END), 0) AS OnHandQty,
    (
       COALESCE(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END), 0)
     - COALESCE(SUM(CASE WHEN sl.`Flow` = -1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END), 0)
     + COALESCE(SUM(CASE WHEN sl.`UnitCost` IS NULL THEN sl.`Flow` * sl.`BaseQty` ELSE 0 END), 0)
       * COALESCE(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END)
                  / NULLIF(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` ELSE 0 END), 0), 0)) AS StockValue

FROM `TblItem` i
INNER JOIN `TblUnits` bu ON i.`BaseUnitId` = bu.`Id`
CROSS JOIN `TblWarehouse` w
LEFT JOIN `TblStockLedger` sl ON sl.`ItemId` = i.`ItemId` AND sl.`WarehouseId` = w.`Id`
WHERE (@ItemId IS NULL OR i.`ItemId` = @ItemId)
  AND (@WarehouseId IS NULL OR w.`Id` = @WarehouseId)
  AND (@CategoryId IS NULL OR i.`CatId` = @CategoryId)
  AND (@SubCategoryId IS NULL OR i.`SubCatId` = @SubCategoryId)
GROUP BY i.`ItemId`, i.`ItemCode`, i.`ItemName`, i.`TrackingMethod`, w.`Id`, w.`Name`, bu.`Code`
HAVING OnHandQty <> 0
ORDER BY i.`ItemName` ASC, w.`Name` ASC;";
            var result = (await GetDataListAsync<StockSummaryRow>(SqlQuery, new
            {
                ItemId = itemId,
                WarehouseId = warehouseId,
                CategoryId = categoryId,
                SubCategoryId = (subCategoryId.HasValue && subCategoryId.Value > 0) ? subCategoryId.Value : (int?)null
            })).ToList();

            foreach (var row in result)
            {
                // Average cost is value over quantity, rounded to 4 decimals; in the example above
                // 20 / 4 = 5. A zero quantity gives 0 rather than a division.
                row.AvgCost = row.OnHandQty != 0 ? Math.Round(row.StockValue / row.OnHandQty, 4) : 0;
            }
            return result;
        }

        /// <summary>
        /// Same valuation as the summary, but grouped per batch number and limited to ledger lines
        /// that have a batch. Only batches with positive stock are returned. Per-batch attributes
        /// take their MIN across the batch's lines, and the ordering puts batches with no expiry
        /// date last, after the earliest-expiring ones.
        /// </summary>
        public async Task<IEnumerable<BatchStockRow>> GetBatchStockAsync(int? itemId, int? warehouseId)
        {
            SqlQuery = @"
SELECT
    i.`ItemId`, i.`ItemCode`, i.`ItemName`,
    w.`Id` AS WarehouseId, w.`Name` AS WarehouseName,
    bu.`Code` AS BaseUnitCode,
    sl.`BatchNumber`,
    MIN(sl.`ManBatchNumber`) AS ManBatchNumber,
    MIN(sl.`ExpiryDate`) AS ExpiryDate,
    MIN(sl.`BestBeforeDate`) AS BestBeforeDate,
    MIN(sl.`AlertDate`) AS AlertDate,
    SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` WHEN sl.`Flow` = -1 THEN -sl.`BaseQty` ELSE 0 END) AS OnHandQty,
    (
       COALESCE(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END), 0)
     - COALESCE(SUM(CASE WHEN sl.`Flow` = -1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END), 0)
     + COALESCE(SUM(CASE WHEN sl.`UnitCost` IS NULL THEN sl.`Flow` * sl.`BaseQty` ELSE 0 END), 0)
       * COALESCE(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` * sl.`UnitCost` ELSE 0 END)
                  / NULLIF(SUM(CASE WHEN sl.`Flow` = 1 AND sl.`UnitCost` IS NOT NULL THEN sl.`BaseQty` ELSE 0 END), 0), 0)) AS StockValue

FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON sl.`ItemId` = i.`ItemId`
INNER JOIN `TblUnits` bu ON i.`BaseUnitId` = bu.`Id`
INNER JOIN `TblWarehouse` w ON sl.`WarehouseId` = w.`Id`
WHERE sl.`BatchNumber` IS NOT NULL
  AND (@ItemId IS NULL OR i.`ItemId` = @ItemId)
  AND (@WarehouseId IS NULL OR w.`Id` = @WarehouseId)
GROUP BY i.`ItemId`, i.`ItemCode`, i.`ItemName`, w.`Id`, w.`Name`, bu.`Code`, sl.`BatchNumber`
HAVING OnHandQty > 0
ORDER BY (MIN(sl.`ExpiryDate`) IS NULL), MIN(sl.`ExpiryDate`) ASC, i.`ItemName` ASC;";
            var result = (await GetDataListAsync<BatchStockRow>(SqlQuery, new
            {
                ItemId = itemId,
                WarehouseId = warehouseId
            })).ToList();

            foreach (var row in result)
            {
                // Same rounded value-over-quantity average as the summary report.
                row.AvgCost = row.OnHandQty != 0 ? Math.Round(row.StockValue / row.OnHandQty, 4) : 0;
            }
            return result;
        }

        /// <summary>
        /// Returns at most 1000 ledger lines, ordered by date and then id, both descending, with
        /// each filter skipped when its argument is null. The upper bound compares against toDate
        /// plus one day with &lt;, so a midnight toDate includes that whole day.
        /// </summary>
        public async Task<IEnumerable<StockLedgerReportRow>> GetStockLedgerAsync(
            int? itemId, int? warehouseId, DateTime? fromDate, DateTime? toDate)
        {
            SqlQuery = @"
SELECT
    sl.`Id`, sl.`ItemId`, i.`ItemCode`, i.`ItemName`,
    sl.`WarehouseId`, w.`Name` AS WarehouseName,
    u.`Code` AS UnitCode, sl.`Pack`, sl.`Qty`, sl.`BaseQty`, sl.`Flow`,
    sl.`BatchNumber`, sl.`ManBatchNumber`, sl.`ExpiryDate`, sl.`UnitCost`,
    sl.`TranDate`, sl.`RefType`, sl.`RefTrId`
FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON sl.`ItemId` = i.`ItemId`
INNER JOIN `TblWarehouse` w ON sl.`WarehouseId` = w.`Id`
INNER JOIN `TblUnits` u ON sl.`UnitId` = u.`Id`
WHERE (@ItemId IS NULL OR sl.`ItemId` = @ItemId)
  AND (@WarehouseId IS NULL OR sl.`WarehouseId` = @WarehouseId)
  AND (@FromDate IS NULL OR sl.`TranDate` >= @FromDate)
  AND (@ToDate IS NULL OR sl.`TranDate` < @ToDatePlusOne)
ORDER BY sl.`TranDate` DESC, sl.`Id` DESC
LIMIT 1000;";
            return await GetDataListAsync<StockLedgerReportRow>(SqlQuery, new
            {
                ItemId = itemId,
                WarehouseId = warehouseId,
                FromDate = fromDate,
                ToDate = toDate,
                ToDatePlusOne = toDate?.AddDays(1)
            });
        }
    }
}
