namespace FiscalApp.Models.TransModels.FinancialModels
{
    public enum CancelJournalMode
    {
        Clear = 1,
        ClearAndDecrement,
        Delete,
        ReverseWithReciprocal,
    }
}
