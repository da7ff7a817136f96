namespace FiscalApp.Models.ReportModels
{
    public class ReorderByWarehouseResult
    {
        public string Rows { get; set; }
        public List<WarehouseRef> Warehouses { get; set; }
    }
}
