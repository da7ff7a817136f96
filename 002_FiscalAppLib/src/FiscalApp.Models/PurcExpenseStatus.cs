namespace FiscalApp.Models
{
    public enum PurcExpenseStatus
    {
        Posted = 1,
    }
}
