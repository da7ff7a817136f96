/*
 * Gives voucher type ids names; an int cast of CustomerPayment yields 14.
 */
namespace FiscalApp.Models
{
    // TblVoucherType.Id
    public enum NRTransactionTypes
    {
        CustomerPayment = 14,
    }
}
