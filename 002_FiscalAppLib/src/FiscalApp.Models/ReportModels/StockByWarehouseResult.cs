namespace FiscalApp.Models.ReportModels
{
    public class StockByWarehouseResult
    {
        public List<WarehouseRef> PackingWarehouses { get; set; }
        public List<WarehouseStockRow> Rows { get; set; }
        public List<WarehouseRef> Warehouses { get; set; }
    }
}
