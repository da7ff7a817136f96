/*
 * Identifies an item by id, code and name, with an optional category name.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class BOMCopyCandidate
    {
        public int ItemId { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string? CatName { get; set; }
    }
}
