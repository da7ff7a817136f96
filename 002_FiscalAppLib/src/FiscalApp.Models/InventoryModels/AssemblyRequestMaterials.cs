using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Models.InventoryModels
{
    public class AssemblyRequestMaterials
    {
        public decimal Multiplier { get; set; }
        public string Rows { get; set; }
        public List<WarehouseOnHandRow> Warehouses { get; set; }
    }
}
