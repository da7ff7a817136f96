/*
 * Comparison basis for financial reports: previous period (1) or previous year (2).
 */
namespace FiscalApp.Models
{
    public enum FinancialCompareMode
    {
        PreviousPeriod = 1,
        PreviousYear = 2,
    }
}
