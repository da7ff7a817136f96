namespace FiscalApp.Models
{
    public enum PurcVendorCreditStatus
    {
        Fulfilled = 1,
        Posted,
        Settled,
    }
}
