/*
 * Credit note states 1 to 5; Approved and Final alias Posted, and PartiallyApplied aliases
 * PartiallyRefunded.
 */
namespace FiscalApp.Models
{
    // TblCreditNoteMaster.Status
    public enum CreditNoteStatus
    {
        Draft = 1,
        Posted = 2,
        Approved = Posted,
        Final = Posted,
        PartiallyRefunded = 3,
        PartiallyApplied = PartiallyRefunded,
        FullyRefunded = 4,
        Void = 5,
    }
}
