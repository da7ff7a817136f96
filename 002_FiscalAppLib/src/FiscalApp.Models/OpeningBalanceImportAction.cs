namespace FiscalApp.Models
{
    public enum OpeningBalanceImportAction
    {
        Created = 1,
        NoChange,
        Overwritten,
        Skipped,
        Unchanged,
    }
}
