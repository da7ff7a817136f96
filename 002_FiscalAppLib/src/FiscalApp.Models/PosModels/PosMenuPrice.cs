/*
 * A price keyed by menu, item, portion and unit, with a hidden flag; a null Price is kept apart
 * from a price of zero.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosMenuPrice
    {
        public int MenuId { get; set; }
        public int ItemId { get; set; }
        public int PortionId { get; set; }
        public int UnitId { get; set; }
        public bool IsHidden { get; set; }
        public decimal? Price { get; set; }
    }
}
