/*
 * One portion and unit of a button with its price, names, barcode and default flag. Pack defaults
 * to 1 rather than 0, and ModifierGroupIds starts empty.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosScreenVariant
    {
        public int PortionId { get; set; }
        public int UnitId { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public decimal Price { get; set; }
        public decimal Pack { get; set; } = 1m;
        public bool IsDefault { get; set; }
        public string? BarCode { get; set; }
        public List<int> ModifierGroupIds { get; set; } = new();
    }
}
