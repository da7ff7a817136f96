namespace FiscalApp.Models.TransModels
{
    // The documents a memorized transaction can open as a copy (the RefTypes of TblMemorizedTransactionRun).
    public enum MemorizedDocType
    {
        Invoice = 1,
        Bill = 2,
        JournalVoucher = 3,
        Expense = 4,
    }
}
