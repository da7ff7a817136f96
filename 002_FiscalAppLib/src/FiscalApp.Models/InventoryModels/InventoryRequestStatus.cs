namespace FiscalApp.Models.InventoryModels
{
    public enum InventoryRequestStatus
    {
        Cancelled = 1,
        Converted,
        Pending,
    }
}
