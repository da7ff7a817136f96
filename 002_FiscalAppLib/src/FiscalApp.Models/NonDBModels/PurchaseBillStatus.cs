namespace FiscalApp.Models.NonDBModels
{
    public enum PurchaseBillStatus
    {
        Confirmed = 1,
    }
}
