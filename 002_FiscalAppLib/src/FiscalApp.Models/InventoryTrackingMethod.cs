/*
 * Only two values are stored: None and Normal equal 1, and every batch alias equals Batch, 2.
 */
namespace FiscalApp.Models
{
    public enum InventoryTrackingMethod
    {
        None = 1,
        Normal = None,
        Batch = 2,
        BatchNo = Batch,
        BatchTracking = Batch,
        BatchWise = Batch,
        Batchwise = Batch,
        ByBatch = Batch,
        PerpetualBatchTracking = Batch,
    }
}
