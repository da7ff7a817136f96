namespace FiscalApp.Models.PosModels
{
    public class PosDiscount
    {
        // TODO method AppliesToItem:  | ?
        public int DaysOfWeek { get; set; }
        public PosDiscountType DiscountType { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public List<int> ItemIds { get; set; }
        public Dictionary<int, string> ItemNames { get; set; }
        public string? Name { get; set; }
        public List<int> PosGroupIds { get; set; }
        public string? RegionalName { get; set; }
        public bool RequiresApproval { get; set; }
        public PosDiscountScope Scope { get; set; }
        public int SortOrder { get; set; }
        public List<int> TerminalIds { get; set; }
        public TimeSpan TimeFrom { get; set; }
        public TimeSpan TimeTo { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public decimal Value { get; set; }
        public string ValueText { get; set; }
    }
}
