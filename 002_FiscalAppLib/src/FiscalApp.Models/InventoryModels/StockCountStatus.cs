namespace FiscalApp.Models.InventoryModels
{
    public enum StockCountStatus
    {
        Counting = 1,
        Posted,
    }
}
