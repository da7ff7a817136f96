/*
 * Holds one packing record for a register report: the packed item, batch and expiry, warehouse,
 * staff and timestamp, with the packed quantity and its value. Cost is split into packaging,
 * production and per-unit figures, each stored on its own. No property is computed, and every cost
 * field defaults to zero.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PackingRegisterRow
    {
        public string? BaseUnitCode { get; set; }
        public string? BatchNumber { get; set; }
        /// <summary>
        /// Nullable, so a row can be built without an expiry date.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }
        public int Id { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public string? PackageBOMName { get; set; }
        public decimal PackagingCost { get; set; }
        public decimal PackagingUnitCost { get; set; }
        public decimal PackedQty { get; set; }
        public decimal PackedUnitCost { get; set; }
        public decimal PackedValue { get; set; }
        public decimal ProductionUnitCost { get; set; }
        public int? StaffId { get; set; }
        public string StaffName { get; set; }
        public DateTime VchDateTime { get; set; }
        public string? WarehouseName { get; set; }
    }
}
