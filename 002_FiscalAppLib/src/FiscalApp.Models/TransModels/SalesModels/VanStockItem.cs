/*
 * One item's on-hand quantity with its tracking method; the name and code may be null.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class VanStockItem
    {
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public string? ItemCode { get; set; }
        public InventoryTrackingMethod TrackingMethod { get; set; }
        public decimal OnHand { get; set; }
    }
}
