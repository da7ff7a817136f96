/*
 * Where a customer credit came from: a payment, under three names for 1, or a credit note (2).
 */
namespace FiscalApp.Models
{
    // TblCustomerCredit.SourceType
    public enum CreditSourceType
    {
        CustomerPayment = 1,
        OverPayment = CustomerPayment,
        Payment = CustomerPayment,
        CreditNote = 2,
    }
}
