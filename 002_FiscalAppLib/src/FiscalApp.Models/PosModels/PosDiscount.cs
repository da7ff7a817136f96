/*
 * Holds a discount preset: an amount or percent Value, a scope, and target lists of items, POS
 * groups and terminals. It also has time, date and day-of-week windows and an approval flag, and
 * its target lists start empty. AppliesToItem matches only under the Items and PosGroup scopes. A
 * Document-scoped preset returns false for every item, and a PosGroup match needs a non-null group
 * id that appears in PosGroupIds.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosDiscount
    {
        public int DaysOfWeek { get; set; }
        public PosDiscountType DiscountType { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public List<int> ItemIds { get; set; } = new();
        public Dictionary<int, string> ItemNames { get; set; } = new();
        public string? Name { get; set; }
        public List<int> PosGroupIds { get; set; } = new();
        public string? RegionalName { get; set; }
        public bool RequiresApproval { get; set; }
        public PosDiscountScope Scope { get; set; }
        public int SortOrder { get; set; }
        public List<int> TerminalIds { get; set; } = new();
        public TimeSpan? TimeFrom { get; set; }
        public TimeSpan? TimeTo { get; set; }
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public decimal Value { get; set; }
        /// <summary>
        /// Formats Value with up to two decimals and adds a percent sign for any type other than
        /// Amount. A percent of 10 reads "10%", and an amount of 12.50 reads "12.5".
        /// </summary>
        public string ValueText => DiscountType == PosDiscountType.Amount ? Value.ToString("0.##") : Value.ToString("0.##") + "%";

        // An item-level preset reaches an item named on it, or an item in one of its POS Groups.
        public bool AppliesToItem(int itemId, int? posGroupId = null) => Scope switch
        {
            PosDiscountScope.Items => ItemIds.Contains(itemId),
            PosDiscountScope.PosGroup => posGroupId != null && PosGroupIds.Contains(posGroupId.Value),
            _ => false
        };
    }
}
