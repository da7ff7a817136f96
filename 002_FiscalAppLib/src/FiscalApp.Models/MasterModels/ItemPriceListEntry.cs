/*
 * Shows one item unit's price in one price list, with both the master price and the effective
 * price, plus the list's DifferenceAsDiscount flag.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ItemPriceListEntry
    {
        public bool DifferenceAsDiscount { get; set; }
        public decimal EffectivePrice { get; set; }
        public decimal MasterPrice { get; set; }
        public int PriceListId { get; set; }
        public string PriceListName { get; set; }
        public string UnitCode { get; set; }
        public int UnitId { get; set; }
    }
}
