/*
 * Records one dispatch entry for an item in a warehouse. It is tied to a reference through
 * RefType, RefTrId and RefDtlId, and carries Qty, BaseQty and Pack quantities.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class DispatchEntry
    {
        public decimal BaseQty { get; set; }
        public string? BatchNumber { get; set; }
        public DateTime CreatedAt { get; set; }
        public int Id { get; set; }
        public int ItemId { get; set; }
        public string? Note { get; set; }
        public decimal Pack { get; set; }
        public decimal Qty { get; set; }
        public int RefDtlId { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        /// <summary>
        /// ReversedEntryId is nullable, so an entry can have no reversal link.
        /// </summary>
        public int? ReversedEntryId { get; set; }
        public int UnitId { get; set; }
        public int? UserId { get; set; }
        public int WarehouseId { get; set; }
    }
}
