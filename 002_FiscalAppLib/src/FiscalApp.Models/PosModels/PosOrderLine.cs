/*
 * One order line, which can name a parent line, so lines form a tree of items and their child
 * lines. Lines are matched by string keys rather than ids: LineKey falls back to the row Id as
 * text, and ParentLineKey falls back to ParentLineId as text, so keyed lines from the till and
 * lines read back by id link the same way.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosOrderLine
    {
        public int Id { get; set; }
        /// <summary>
        /// Backing fields for the two keys; while a field is null, its getter derives the key from
        /// the numeric id instead.
        /// </summary>
        private string? _lineKey, _parentLineKey;

        // The till keys the lines it sends; a line read back from the order is keyed by its row ids.
        public string LineKey { get => _lineKey ?? Id.ToString(); set => _lineKey = value; }
        /// <summary>
        /// Example: with no key set and ParentLineId 42 this returns "42"; with neither set it
        /// returns null.
        /// </summary>
        public string? ParentLineKey { get => _parentLineKey ?? ParentLineId?.ToString(); set => _parentLineKey = value; }
        public int? ParentLineId { get; set; }
        public PosLineKind LineKind { get; set; }
        public byte LineType { get; set; }
        public int? ItemId { get; set; }
        public string? ItemName { get; set; }
        public string? ItemNameAlt { get; set; }
        public int? ParentButtonId { get; set; }
        public int? PortionId { get; set; }
        public int? UnitId { get; set; }
        public decimal Qty { get; set; }
        public decimal BaseQty { get; set; }
        public decimal Price { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal NetAmount { get; set; }
        public int? ModifierOptionId { get; set; }
        public int? ComboOptionId { get; set; }
        public string? NoteText { get; set; }
        public int CheckNo { get; set; }
        public int KotRound { get; set; }
        public int? KitchenRouteId { get; set; }
    }
}
