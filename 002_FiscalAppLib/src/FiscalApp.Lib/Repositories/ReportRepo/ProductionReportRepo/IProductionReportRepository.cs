using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.ProductionReportRepo
{
    /// <summary>
    /// Reads behind the Production &amp; Packing report group.
    ///
    /// Production and Packing are SEPARATE modules (doc prefixes JP/JPK,
    /// tables production_* / packing_*), so every method here reads exactly one
    /// of them — there is no combined query and no UNION. Filtering by warehouse
    /// is only meaningful for the factory/ladies-staff levels, whose own
    /// assignment made the call; owner levels pass an empty list to mean
    /// all warehouses (see ReportRepository.LoadProductionWarehouseIds).
    ///
    /// Read-only: nothing here posts, mutates or holds a write lock, and none of
    /// it touches the columns SQLGenie also uses.
    /// </summary>
    public interface IProductionReportRepository
    {
        // ---------------- Production ----------------

        Task<List<ProductionRegisterRow>> GetProductionRegisterAsync(ProductionReportFilter filter, List<int> warehouseIds);
        /// <summary>
        /// An empty warehouseIds list means all warehouses (owner levels), not none. Passing an
        /// empty list on behalf of a factory or staff caller would widen their result.
        /// </summary>
        Task<List<ProductionSummaryRow>> GetProductionSummaryAsync(ProductionReportFilter filter, List<int> warehouseIds);
        /// <summary>
        /// Returns the same StaffOutputRow as GetPackingByStaffAsync, but reads only production
        /// tables, following the one-module rule above.
        /// </summary>
        Task<List<StaffOutputRow>> GetProductionByStaffAsync(ProductionReportFilter filter, List<int> warehouseIds);
        Task<List<MaterialConsumptionRow>> GetMaterialConsumptionAsync(ProductionReportFilter filter, List<int> warehouseIds);
        Task<List<ProductionVarianceRow>> GetProductionVarianceAsync(ProductionReportFilter filter, List<int> warehouseIds);

        // ---------------- Packing ----------------

        Task<List<PackingRegisterRow>> GetPackingRegisterAsync(ProductionReportFilter filter, List<int> warehouseIds);
        /// <summary>
        /// Shares StaffOutputRow with the production staff report, yet reads only packing tables,
        /// never both.
        /// </summary>
        Task<List<StaffOutputRow>> GetPackingByStaffAsync(ProductionReportFilter filter, List<int> warehouseIds);
        Task<List<PackagingConsumptionRow>> GetPackagingConsumptionAsync(ProductionReportFilter filter, List<int> warehouseIds);

        /// <summary>
        /// Bills waiting on a warehouse action — open (not cancelled/completed),
        /// ignoring the period so old pendency never ages out of view. Feeds the
        /// packing report's own panel and the System Monitor alert.
        /// </summary>
        Task<List<AwaitingPackingRow>> GetAwaitingPackingAsync(ProductionReportFilter filter, List<int> warehouseIds);
    }
}
