namespace FiscalApp.Models
{
    public enum CreditSourceType
    {
        CreditNote = 1,
        CustomerPayment,
        OverPayment,
        Payment,
    }
}
