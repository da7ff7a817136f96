namespace FiscalApp.Models.NonDBModels
{
    public class WarehouseOnHandRow
    {
        public int WarehouseId { get; set; }
    }
}
