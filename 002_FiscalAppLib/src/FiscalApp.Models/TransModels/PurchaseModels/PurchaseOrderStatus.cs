namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public enum PurchaseOrderStatus
    {
        Cancelled = 1,
        Draft,
    }
}
