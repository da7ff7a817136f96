/*
 * RackThenCode shares Category's value 2, so the two names compare equal.
 */
namespace FiscalApp.Models.InventoryModels
{
    public enum StockCountSheetSort
    {
        RackPosition = 1,
        Category = 2,
        RackThenCode = Category,
        ItemCode = 3,
    }
}
