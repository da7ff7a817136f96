namespace FiscalApp.Models
{
    public enum CustomerCreditUsageType
    {
        CustomerCreditRefund = 1,
        CustomerPayment,
        InvoiceAdjustment,
        Refund,
    }
}
