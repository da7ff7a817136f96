namespace FiscalApp.Models.PosModels
{
    public class MenuItemRecipeLine
    {
        public int IngredientItemId { get; set; }
        public string? IngredientCode { get; set; }
        public string? IngredientName { get; set; }
        public int IngredientTypeId { get; set; }
        // the ingredient's cost for the recipe quantity, at its average cost per base unit
        public decimal LineCost => Qty * Pack * UnitCost;
        public int LineNo { get; set; }
        public decimal Pack { get; set; } = 1m;
        public int PortionId { get; set; }
        public decimal Qty { get; set; }
        public decimal UnitCost { get; set; }
        public string? UnitCode { get; set; }
        public int UnitId { get; set; }
    }
}
