namespace FiscalApp.Models
{
    public enum VendorCreditSourceType
    {
        OverPayment = 1,
        VendorCredit,
    }
}
