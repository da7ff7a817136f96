/*
 * Measure option; only Quantity, valued 1.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum SalesTrendMeasure
    {
        Quantity = 1,
    }
}
