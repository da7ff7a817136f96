/*
 * Stock rows with the regular and packing warehouses they cover; all three lists start empty.
 */
namespace FiscalApp.Models.ReportModels
{
    public class StockByWarehouseResult
    {
        public List<WarehouseRef> PackingWarehouses { get; set; } = new();
        public List<WarehouseStockRow> Rows { get; set; } = new();
        public List<WarehouseRef> Warehouses { get; set; } = new();
    }
}
