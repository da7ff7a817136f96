/*
 * The three logged actions on closed books: set date, unlock, close unlock.
 */
namespace FiscalApp.Models.CommonModels
{
    // TblBooksClosingLog.Action
    public enum BooksClosingAction
    {
        SetDate = 1,
        Unlock = 2,
        CloseUnlock = 3,
    }
}
