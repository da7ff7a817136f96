/*
 * Picks how a journal is cancelled; Clear and Delete both alias ClearAndDecrement.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    // TblPreference.CancelJournalMode (DEFAULT 1 keeps the reversal)
    public enum CancelJournalMode
    {
        ReverseWithReciprocal = 1,
        ClearAndDecrement = 2,
        Clear = ClearAndDecrement,
        Delete = ClearAndDecrement,
    }
}
