/*
 * Customer payment states: 1 Draft, 2 Confirmed under five more names, and 3 Cancelled, also
 * spelled CANCELLED; 0 names none.
 */
namespace FiscalApp.Models
{
    // TblCustomerPaymentMaster.Status
    public enum CustomerPaymentStatus
    {
        Draft = 1,
        Confirmed = 2,
        Posted = Confirmed,
        Completed = Confirmed,
        Received = Confirmed,
        Finalized = Confirmed,
        OnAccount = Confirmed,
        Cancelled = 3,
        CANCELLED = Cancelled,
    }
}
