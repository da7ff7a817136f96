namespace FiscalApp.Models
{
    public enum VendorCreditUsageType
    {
        BillAdjustment = 1,
        CreditRefund,
        VendorRefund,
    }
}
