namespace FiscalApp.Models.PosModels
{
    public class ComboGroupOption
    {
        public int ComboGroupId { get; set; }
        public int ExtraPrice { get; set; }
        public int Id { get; set; }
        public bool IsDefault { get; set; }
        public int ItemId { get; set; }
        public int PortionId { get; set; }
        public int SortOrder { get; set; }
        public int UnitId { get; set; }
    }
}
