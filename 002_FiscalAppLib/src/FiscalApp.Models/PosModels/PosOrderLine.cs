namespace FiscalApp.Models.PosModels
{
    public class PosOrderLine
    {
        public decimal BaseQty { get; set; }
        public int CheckNo { get; set; }
        public int ComboOptionId { get; set; }
        public decimal DiscountAmount { get; set; }
        public int Id { get; set; }
        public bool IsReplaced { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public string? ItemNameAlt { get; set; }
        public int KitchenRouteId { get; set; }
        public int KotRound { get; set; }
        public string LineKey { get; set; }
        public PosLineKind LineKind { get; set; }
        public decimal LineTotal { get; set; }
        public byte LineType { get; set; }
        public int ModifierOptionId { get; set; }
        public decimal NetAmount { get; set; }
        public string NoteText { get; set; }
        public int ParentButtonId { get; set; }
        public int ParentLineId { get; set; }
        public string ParentLineKey { get; set; }
        public int? PortionId { get; set; }
        public decimal Price { get; set; }
        public decimal Qty { get; set; }
        public int UnitId { get; set; }
        public decimal UnitPrice { get; set; }
    }
}
