/*
 * One row with item id, RefType and RefDtlId, an int Flow, and decimal UnitCost and Value.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class PackingStockRow
    {
        public int Flow { get; set; }
        public int ItemId { get; set; }
        public int RefDtlId { get; set; }
        public string RefType { get; set; }
        public decimal UnitCost { get; set; }
        public decimal Value { get; set; }
    }
}
