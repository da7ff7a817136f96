/*
 * A display row for one dispatch entry, with item, batch, unit and user names, Qty, note, creation
 * time and an UndoneQty figure.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class DispatchHistoryRow
    {
        public int Id { get; set; }
        public int RefDtlId { get; set; }
        public string ItemName { get; set; }
        public string? BatchNumber { get; set; }
        public string? UnitName { get; set; }
        public decimal Qty { get; set; }
        public int? ReversedEntryId { get; set; }
        public string? Note { get; set; }
        public string? UserName { get; set; }
        public DateTime CreatedAt { get; set; }
        public decimal UndoneQty { get; set; }
    }
}
