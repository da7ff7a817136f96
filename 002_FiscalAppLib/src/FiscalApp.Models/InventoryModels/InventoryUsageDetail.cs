/*
 * One numbered line of an inventory usage document: item, unit and tracking method, Qty, Cost and
 * batch allocations.
 */
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Models.InventoryModels
{
    public class InventoryUsageDetail
    {
        /// <summary>
        /// Unlike the adjustment detail, BatchAllocations here has no initializer and starts null.
        /// </summary>
        public List<BatchAllocation> BatchAllocations { get; set; }
        public decimal Cost { get; set; }
        public int Id { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public int LineNo { get; set; }
        public decimal Qty { get; set; }
        public InventoryTrackingMethod TrackingMethod { get; set; }
        public string? UnitCode { get; set; }
        public int UnitId { get; set; }
        public int UsageId { get; set; }
    }
}
