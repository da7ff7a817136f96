/*
 * Describes one numbered inventory adjustment line: the item, unit and tracking method, with
 * InHandQty, NewQty, AdjustedQty and Rate.
 */
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Models.InventoryModels
{
    public class InventoryAdjustmentDetail
    {
        public decimal AdjustedQty { get; set; }
        public int AdjustmentId { get; set; }
        /// <summary>
        /// Starts as an empty list, so a line with no allocations carries an empty collection
        /// rather than null.
        /// </summary>
        public List<BatchAllocation> BatchAllocations { get; set; } = new();
        public int Id { get; set; }
        public decimal InHandQty { get; set; }
        public string ItemCode { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public int LineNo { get; set; }
        public decimal NewQty { get; set; }
        public decimal Rate { get; set; }
        public InventoryTrackingMethod TrackingMethod { get; set; }
        public string? UnitCode { get; set; }
        public int UnitId { get; set; }
    }
}
