/*
 * Groups material rows with a decimal Multiplier. Rows starts as an empty list, while Warehouses
 * stays null until assigned.
 */
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Models.InventoryModels
{
    public class AssemblyRequestMaterials
    {
        public decimal Multiplier { get; set; }
        public List<AssemblyRequestMaterialRow> Rows { get; set; } = new();
        public List<WarehouseOnHandRow> Warehouses { get; set; }
    }
}
