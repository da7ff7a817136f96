namespace FiscalApp.Models
{
    public enum VendorCreditStatus
    {
        Approved = 1,
        Confirmed,
        Draft,
        FullyApplied,
        FullyRefunded,
        PartiallyApplied,
        PartiallyRefunded,
        Posted,
        Void,
    }
}
