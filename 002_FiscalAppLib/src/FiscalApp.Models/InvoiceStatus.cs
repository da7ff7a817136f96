/*
 * Many names map onto five stored values, 1 to 5. Each alias equals its base member, so comparing
 * against either name tests the same stored number.
 */
namespace FiscalApp.Models
{
    // TblInvoiceMaster.Status
    public enum InvoiceStatus
    {
        Draft = 1,
        Open = 2,
        Posted = Open,
        Confirmed = Open,
        Final = Open,
        Finalized = Open,
        NormalOperation = Open,
        Completed = Open,
        Cancelled = 3,
        Void = 4,
        Deleted = Void,
        Rejected = Void,
        CancelBegin = Void,
        CancelledDraft = Void,
        CancelledDeleted = Void,
        FullySettled = 5,
        PaymentReceived = FullySettled,
        PartiallyPaid = FullySettled,
    }
}
