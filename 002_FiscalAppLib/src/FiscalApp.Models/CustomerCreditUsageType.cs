/*
 * How a customer credit was used: 1 for a payment or invoice adjustment, 2 for a refund.
 */
namespace FiscalApp.Models
{
    // TblCustomerCreditUsage.UsageType
    public enum CustomerCreditUsageType
    {
        CustomerPayment = 1,
        InvoiceAdjustment = CustomerPayment,
        CustomerCreditRefund = 2,
        Refund = CustomerCreditRefund,
    }
}
