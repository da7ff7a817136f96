/*
 * One numbered inventory request line: item and unit ids with optional code and name, and the
 * requested quantity.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class InventoryRequestDetail
    {
        public int Id { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public int LineNo { get; set; }
        public int RequestId { get; set; }
        public decimal RequestedQty { get; set; }
        public string? UnitCode { get; set; }
        public int UnitId { get; set; }
    }
}
