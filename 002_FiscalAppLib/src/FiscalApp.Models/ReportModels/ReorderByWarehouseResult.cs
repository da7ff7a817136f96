/*
 * Reorder rows together with the warehouses they span; both lists start empty.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReorderByWarehouseResult
    {
        public List<ReorderWarehouseRow> Rows { get; set; } = new();
        public List<WarehouseRef> Warehouses { get; set; } = new();
    }
}
