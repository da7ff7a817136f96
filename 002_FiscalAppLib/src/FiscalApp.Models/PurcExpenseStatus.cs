/*
 * Posted takes its number from ExpenseStatus.Posted.
 */
namespace FiscalApp.Models
{
    public enum PurcExpenseStatus
    {
        Posted = (int)ExpenseStatus.Posted,
    }
}
