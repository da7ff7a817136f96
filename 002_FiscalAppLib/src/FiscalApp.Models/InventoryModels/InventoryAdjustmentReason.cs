namespace FiscalApp.Models.InventoryModels
{
    public enum InventoryAdjustmentReason
    {
        TakingStock = 1,
    }
}
