/*
 * Defines adjustment states Draft, Posted and Cancelled, stored as 1 to 3.
 */
namespace FiscalApp.Models.InventoryModels
{
    // TblInventoryAdjustment.Status
    public enum InventoryAdjustmentStatus
    {
        Draft = 1,
        Posted = 2,
        Cancelled = 3,
    }
}
