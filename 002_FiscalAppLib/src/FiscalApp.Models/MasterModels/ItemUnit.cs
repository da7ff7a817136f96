/*
 * Links an item to one of its units with a Pack size, its own barcode and sell price, and flags
 * marking it as the base, default purchase, default sales or default production unit.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ItemUnit
    {
        public decimal BaseSellPrice { get; set; }
        public int Id { get; set; }
        public bool IsBase { get; set; }
        public bool IsDefaultPurchase { get; set; }
        public bool IsDefaultSales { get; set; }
        public int ItemId { get; set; }
        public decimal Pack { get; set; }
        public int UnitId { get; set; }
        public string BarCode { get; set; }
        public bool IsDefaultProduction { get; set; }
        public string UnitCode { get; set; }
        public string UnitName { get; set; }
    }
}
