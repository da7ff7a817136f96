/*
 * One numbered packing line with item and unit ids, and decimal RawQty and ConsumedQty.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class PackingRecordDetail
    {
        public decimal ConsumedQty { get; set; }
        public int Id { get; set; }
        public int ItemId { get; set; }
        public int LineNo { get; set; }
        public decimal RawQty { get; set; }
        public int UnitId { get; set; }
    }
}
