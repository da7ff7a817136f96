/*
 * Defines usage states Draft, Posted and Cancelled, stored as 1 to 3.
 */
namespace FiscalApp.Models.InventoryModels
{
    // TblInventoryUsage.Status
    public enum InventoryUsageStatus
    {
        Draft = 1,
        Posted = 2,
        Cancelled = 3,
    }
}
