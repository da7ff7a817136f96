namespace FiscalApp.Models.PosModels
{
    public class PosScreenVariant
    {
        public string BarCode { get; set; }
        public bool IsDefault { get; set; }
        public List<int> ModifierGroupIds { get; set; }
        public string Name { get; set; }
        public decimal Pack { get; set; }
        public int PortionId { get; set; }
        public decimal Price { get; set; }
        public string RegionalName { get; set; }
        public int UnitId { get; set; }
    }
}
