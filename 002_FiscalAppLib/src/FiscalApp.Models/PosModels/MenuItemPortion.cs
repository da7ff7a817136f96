/*
 * Holds one sellable portion of a menu item: name, price, barcode, sort order and flags, plus its
 * modifier groups and recipe lines, which both start empty. RecipeCost is a plain setter and is
 * not summed from Recipe here.
 */
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Models.PosModels
{
    public class MenuItemPortion
    {
        public string? BarCode { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsDefault { get; set; }
        public int ItemId { get; set; }
        public List<PortionModifierGroup> ModifierGroups { get; set; } = new();
        public string Name { get; set; }
        public decimal Price { get; set; }
        public List<MenuItemRecipeLine> Recipe { get; set; } = new();
        public decimal RecipeCost { get; set; }
        public string? RegionalName { get; set; }
        public int SortOrder { get; set; }
    }
}
