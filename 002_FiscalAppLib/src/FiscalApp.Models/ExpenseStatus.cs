namespace FiscalApp.Models
{
    public enum ExpenseStatus
    {
        Approved = 1,
        Cancelled,
        Finalized,
        Posted,
        Void,
    }
}
