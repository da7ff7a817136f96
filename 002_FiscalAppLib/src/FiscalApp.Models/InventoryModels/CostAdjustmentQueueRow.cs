/*
 * One queued item with its code and name, the date to start from, and the time it was queued.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class CostAdjustmentQueueRow
    {
        public DateTime FromDate { get; set; }
        public int ItemId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public DateTime QueuedAt { get; set; }
    }
}
