namespace FiscalApp.Models.InventoryModels
{
    public enum InventoryAdjustmentStatus
    {
        Cancelled = 1,
        Draft,
        Posted,
    }
}
