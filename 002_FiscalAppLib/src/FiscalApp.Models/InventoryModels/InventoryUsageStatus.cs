namespace FiscalApp.Models.InventoryModels
{
    public enum InventoryUsageStatus
    {
        Cancelled = 1,
        Draft,
        Posted,
    }
}
