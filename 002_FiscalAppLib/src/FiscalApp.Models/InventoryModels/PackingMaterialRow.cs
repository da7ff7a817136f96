/*
 * Holds only a line number and its decimal Cost.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class PackingMaterialRow
    {
        public decimal Cost { get; set; }
        public int LineNo { get; set; }
    }
}
