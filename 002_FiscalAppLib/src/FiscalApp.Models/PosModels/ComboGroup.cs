namespace FiscalApp.Models.PosModels
{
    public class ComboGroup
    {
        public bool AllowRepeat { get; set; }
        public int ComboItemId { get; set; }
        public int Id { get; set; }
        public int MaxSelect { get; set; }
        public int MinSelect { get; set; }
        public string Name { get; set; }
        public List<ComboGroupOption> Options { get; set; }
        public string? RegionalName { get; set; }
        public int SortOrder { get; set; }
    }
}
