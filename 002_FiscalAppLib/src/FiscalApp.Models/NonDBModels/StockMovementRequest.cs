/*
 * Describes one stock movement of an item in a warehouse: flow, quantity, pack, unit, unit cost,
 * date and tracking method. RefType, RefTrId and RefDtlId name the document line the movement
 * belongs to.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.NonDBModels
{
    public class StockMovementRequest
    {
        public StockFlow Flow { get; set; }
        public int ItemId { get; set; }
        /// <summary>
        /// Has no initializer, so it may be null; when set, it lists BatchAllocation entries that
        /// name specific batches.
        /// </summary>
        public List<BatchAllocation> ManualAllocations { get; set; }
        /// <summary>
        /// The three MirrorSource fields name another document line in the same type, id and line
        /// shape as the Ref fields, and each may be null.
        /// </summary>
        public int? MirrorSourceRefDtlId { get; set; }
        public long? MirrorSourceRefTrId { get; set; }
        public string MirrorSourceRefType { get; set; }
        public decimal Pack { get; set; }
        public decimal Qty { get; set; }
        public int RefDtlId { get; set; }
        public long? RefTrId { get; set; }
        public string RefType { get; set; }
        public InventoryTrackingMethod TrackingMethod { get; set; }
        public DateTime TranDate { get; set; }
        public decimal UnitCost { get; set; }
        public int UnitId { get; set; }
        public int WarehouseId { get; set; }
    }
}
