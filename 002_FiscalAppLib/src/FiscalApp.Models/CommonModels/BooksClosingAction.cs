namespace FiscalApp.Models.CommonModels
{
    public enum BooksClosingAction
    {
        CloseUnlock = 1,
        SetDate,
        Unlock,
    }
}
