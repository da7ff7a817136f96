namespace FiscalApp.Models.NonDBModels
{
    public class WarehouseOnHandRow
    {
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
    }
}
