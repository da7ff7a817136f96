namespace FiscalApp.Models
{
    public enum InventoryTrackingMethod
    {
        Batch = 1,
        BatchNo,
        BatchTracking,
        BatchWise,
        Batchwise,
        ByBatch,
        None,
        Normal,
        PerpetualBatchTracking,
    }
}
