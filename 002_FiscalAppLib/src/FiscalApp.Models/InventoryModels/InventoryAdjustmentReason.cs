/*
 * Defines adjustment reasons: OpeningStock as 1 and TakingStock as 2.
 */
namespace FiscalApp.Models.InventoryModels
{
    // TblInventoryAdjustment.Reason
    public enum InventoryAdjustmentReason
    {
        OpeningStock = 1,
        TakingStock = 2,
    }
}
