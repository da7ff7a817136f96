/*
 * Describes one numbered line to dispatch: item, unit, Pack, batch and expiry data, plus
 * RequiredBaseQty and DispatchedBaseQty as decimals.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class DispatchLineRow
    {
        public string? BatchNumber { get; set; }
        public decimal DispatchedBaseQty { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public int LineNo { get; set; }
        /// <summary>
        /// ManBatchNumber is a second nullable batch field kept beside BatchNumber.
        /// </summary>
        public string? ManBatchNumber { get; set; }
        public decimal Pack { get; set; }
        public int RefDtlId { get; set; }
        public decimal RequiredBaseQty { get; set; }
        public int UnitId { get; set; }
        public string? UnitName { get; set; }
    }
}
