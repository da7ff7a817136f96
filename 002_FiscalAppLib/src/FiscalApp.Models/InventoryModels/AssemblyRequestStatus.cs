namespace FiscalApp.Models.InventoryModels
{
    public enum AssemblyRequestStatus
    {
        Cancelled = 1,
        Draft,
        InProduction,
        Posted,
        Produced,
    }
}
