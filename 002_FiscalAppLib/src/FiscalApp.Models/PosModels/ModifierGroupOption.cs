using FiscalApp.Models;

namespace FiscalApp.Models.PosModels
{
    public class ModifierGroupOption
    {
        public int CustomPrice { get; set; }
        public string DisplayText { get; set; }
        public decimal EffectivePrice { get; set; }
        public int GroupId { get; set; }
        public int Id { get; set; }
        public bool IsDefault { get; set; }
        public int? MenuItemId { get; set; }
        public string? NoteText { get; set; }
        public string? NoteTextRegional { get; set; }
        public ModifierOptionType OptionType { get; set; }
        public int? PortionId { get; set; }
        public ModifierPriceMode PriceMode { get; set; }
        public int? ReplacesIngredientItemId { get; set; }
        public int SortOrder { get; set; }
    }
}
