namespace FiscalApp.Models
{
    public enum NRTransactionTypes
    {
        CustomerPayment = 1,
    }
}
