/*
 * Pending, Received and Deposited all share the value 1, so a stored 1 cannot tell them apart.
 */
namespace FiscalApp.Models
{
    // TblPDCReceipt.Status
    public enum PDCReceiptStatus
    {
        Pending = 1,
        Received = Pending,
        Deposited = Pending,
        Cleared = 2,
        Bounced = 3,
        Cancelled = 4,
    }
}
