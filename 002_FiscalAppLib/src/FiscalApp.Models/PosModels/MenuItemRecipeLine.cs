namespace FiscalApp.Models.PosModels
{
    public class MenuItemRecipeLine
    {
        public int IngredientItemId { get; set; }
        public decimal LineCost { get; set; }
        public int LineNo { get; set; }
        public int PortionId { get; set; }
        public int Qty { get; set; }
        public decimal UnitCost { get; set; }
        public int UnitId { get; set; }
    }
}
