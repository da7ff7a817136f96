/*
 * Holds one option in a combo group: the item, an optional portion or unit, an extra price, a
 * default flag, a sort order, and looked-up names for display.
 */
namespace FiscalApp.Models.PosModels
{
    public class ComboGroupOption
    {
        public int Id { get; set; }
        public int ComboGroupId { get; set; }
        public int ItemId { get; set; }
        public int? PortionId { get; set; }
        public int? UnitId { get; set; }
        public decimal ExtraPrice { get; set; }
        public bool IsDefault { get; set; }
        public int SortOrder { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public int ItemTypeId { get; set; }
        public string? PortionName { get; set; }
        public string? UnitCode { get; set; }

        /// <summary>
        /// A portion takes priority over a unit. ItemName "Burger" with PortionName "Large" gives
        /// "Burger - Large"; with no portion but UnitCode "PCS" it gives "Burger (PCS)"; with
        /// neither, it gives just "Burger".
        /// </summary>
        public string DisplayText => ItemName + (!string.IsNullOrEmpty(PortionName) ? " - " + PortionName
            : !string.IsNullOrEmpty(UnitCode) ? " (" + UnitCode + ")" : "");
    }
}
