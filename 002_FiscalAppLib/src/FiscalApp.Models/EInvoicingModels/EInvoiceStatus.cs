/*
 * E-invoice states 0 to 7; 0, None or NotSent, is what a new EInvoiceRecord holds, and aliases
 * such as Cleared for Approved share one number.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    // TblEInvoiceRecord.Status
    public enum EInvoiceStatus
    {
        None = 0,
        NotSent = None,
        Pending = 1,
        Submitted = 2,
        Queued = Submitted,
        PossibleSuccess = Submitted,
        Approved = 3,
        Cleared = Approved,
        Delivered = Approved,
        Rejected = 4,
        Error = Rejected,
        Failed = 5,
        Reported = 6,
        Generated = 7,
    }
}
