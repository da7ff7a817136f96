/*
 * Comparison option; only SamePeriodLastYear, valued 1.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum SalesTrendCompare
    {
        SamePeriodLastYear = 1,
    }
}
