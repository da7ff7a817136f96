/*
 * Holds the item fields edited in a bulk grid, one row per ItemId. Unlike Item, CatId is nullable
 * and IsActive is a bool, so a row can leave the category unset.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ItemBulkEditRow
    {
        public int ItemId { get; set; }
        public string ItemCode { get; set; }
        public string TypeName { get; set; }
        public string ItemName { get; set; }
        public string RegionalName { get; set; }
        public string ItemPartNumber { get; set; }
        public string BarCode { get; set; }
        public int? CatId { get; set; }
        public int? SubCatId { get; set; }
        public decimal ItemCost { get; set; }
        public decimal BaseSellPrice { get; set; }
        public decimal ReorderLevel { get; set; }
        public string RackPosition { get; set; }
        public bool IsActive { get; set; }
    }
}
