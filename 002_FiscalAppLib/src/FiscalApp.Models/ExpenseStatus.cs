/*
 * Expense states; Approved and Finalized alias Posted (2), and Void aliases Cancelled (3).
 */
namespace FiscalApp.Models
{
    // TblExpense.Status
    public enum ExpenseStatus
    {
        Posted = 2,
        Approved = Posted,
        Finalized = Posted,
        Cancelled = 3,
        Void = Cancelled,
    }
}
