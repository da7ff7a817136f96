namespace FiscalApp.Models.VendorModels
{
    public enum VendorOpeningBalanceStatus
    {
        Active = 1,
        Cancelled,
    }
}
