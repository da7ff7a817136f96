using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.InventoryReportRepo
{
    /// <summary>
    /// Every report here is scoped by warehouse ids, while the other report repositories take
    /// branch ids. All of them share InventoryReportFilter. The reorder report has both a plain
    /// list and a result grouped by warehouse, which is also how stock is reported through
    /// GetStockByWarehouseAsync.
    /// </summary>
    public interface IInventoryReportRepository
    {
        /// <summary>One row per item: opening and current quantities.</summary>
        Task<List<InventorySummaryRow>> GetInventorySummaryAsync(InventoryReportFilter filter, List<int> warehouseIds);

        /// <summary>Stock grouped by warehouse.</summary>
        Task<StockByWarehouseResult> GetStockByWarehouseAsync(InventoryReportFilter filter, List<int> warehouseIds);

        /// <summary>Inventory valuation: price × current quantity.</summary>
        Task<List<InventoryValuationRow>> GetValuationAsync(InventoryReportFilter filter, List<int> warehouseIds);

        /// <summary>Expiry check per batch.</summary>
        Task<List<BatchExpiryRow>> GetBatchExpiryAsync(InventoryReportFilter filter, List<int> warehouseIds);

        /// <summary>Stock movement: opening before the period, movement within it.</summary>
        Task<List<StockMovementRow>> GetStockMovementAsync(InventoryReportFilter filter, List<int> warehouseIds);

        /// <summary>Items at or below their minimum quantity.</summary>
        Task<List<ReorderRow>> GetReorderAsync(InventoryReportFilter filter, List<int> warehouseIds);

        /// <summary>Items at or below their minimum quantity, grouped by warehouse.</summary>
        Task<ReorderByWarehouseResult> GetReorderByWarehouseAsync(InventoryReportFilter filter, List<int> warehouseIds);

        /// <summary>Cost layers.</summary>
        Task<List<CostLayerRow>> GetCostLayersAsync(InventoryReportFilter filter, List<int> warehouseIds);

        /// <summary>Stock vs general ledger.</summary>
        Task<List<StockGlRow>> GetStockVsGlAsync(InventoryReportFilter filter, List<int> warehouseIds);
    }
}
