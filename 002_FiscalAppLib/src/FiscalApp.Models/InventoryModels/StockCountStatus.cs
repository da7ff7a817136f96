/*
 * Defines count states: Counting as 1 and Posted as 2.
 */
namespace FiscalApp.Models.InventoryModels
{
    // TblStockCount.Status
    public enum StockCountStatus
    {
        Counting = 1,
        Posted = 2,
    }
}
