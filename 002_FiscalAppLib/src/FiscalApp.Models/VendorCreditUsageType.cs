/*
 * VendorRefund is an alias of CreditRefund, so both are 2; BillAdjustment is 1.
 */
namespace FiscalApp.Models
{
    // TblVendorCreditUsage.UsageType
    public enum VendorCreditUsageType
    {
        BillAdjustment = 1,
        CreditRefund = 2,
        VendorRefund = CreditRefund,
    }
}
