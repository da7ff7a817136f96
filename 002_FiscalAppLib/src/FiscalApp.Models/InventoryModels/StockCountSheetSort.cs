namespace FiscalApp.Models.InventoryModels
{
    public enum StockCountSheetSort
    {
        Category = 1,
        ItemCode,
        RackPosition,
        RackThenCode,
    }
}
