/*
 * Draft is 1, Posted and Approved are 2, and Cancelled and Void are 3.
 */
namespace FiscalApp.Models
{
    // TblJournalVoucherMaster.Status
    public enum JournalVoucherStatus
    {
        Draft = 1,
        Posted = 2,
        Approved = Posted,
        Cancelled = 3,
        Void = Cancelled,
    }
}
