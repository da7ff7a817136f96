/*
 * A price row for one item, portion and unit that also carries the item's name; Price may be null.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosMenuPriceRow
    {
        public bool IsHidden { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public int PortionId { get; set; }
        public decimal? Price { get; set; }
        public int UnitId { get; set; }
    }
}
