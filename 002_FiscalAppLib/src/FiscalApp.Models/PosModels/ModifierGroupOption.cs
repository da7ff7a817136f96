/*
 * Holds one option in a modifier group: either a note, or a menu item with an optional portion
 * that may replace a recipe ingredient. It also carries looked-up names, the portion price and a
 * tax id. EffectivePrice falls back to 0 when a non-flat option has no CustomPrice. For example,
 * with PortionPrice 5 and CustomPrice null it is 5 under Flat and 0 in any other mode.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.PosModels
{
    public class ModifierGroupOption
    {
        public int Id { get; set; }
        public int GroupId { get; set; }
        public ModifierOptionType OptionType { get; set; }
        public int? MenuItemId { get; set; }
        public int? PortionId { get; set; }
        public string? NoteText { get; set; }
        public string? NoteTextRegional { get; set; }
        public ModifierPriceMode PriceMode { get; set; }
        public decimal? CustomPrice { get; set; }
        public int? ReplacesIngredientItemId { get; set; }
        public bool IsDefault { get; set; }
        public int SortOrder { get; set; }
        public string? MenuItemName { get; set; }
        public string? PortionName { get; set; }
        public decimal PortionPrice { get; set; }
        public int TaxId { get; set; }
        public string? ReplacesIngredientName { get; set; }

        // A flat option sells at its portion's own price; otherwise at the option's custom price.
        public decimal EffectivePrice => PriceMode == ModifierPriceMode.Flat ? PortionPrice : CustomPrice ?? 0m;

        /// <summary>
        /// A Note option shows NoteText, or an empty string when that is null. Any other type shows
        /// MenuItemName, adding " - " and PortionName when one is set, as in "Coffee - Large".
        /// </summary>
        public string DisplayText => OptionType == ModifierOptionType.Note
            ? NoteText ?? ""
            : MenuItemName + (string.IsNullOrEmpty(PortionName) ? "" : " - " + PortionName);
    }
}
