/*
 * Holds one choice group of a combo item. It has names, a pick range from MinSelect to MaxSelect,
 * whether an option may repeat, a sort order, and options that start as an empty list.
 */
namespace FiscalApp.Models.PosModels
{
    public class ComboGroup
    {
        public int Id { get; set; }
        public int ComboItemId { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public int MinSelect { get; set; }
        public int MaxSelect { get; set; }
        public bool AllowRepeat { get; set; }
        public int SortOrder { get; set; }
        public List<ComboGroupOption> Options { get; set; } = new();
    }
}
