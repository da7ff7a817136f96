/*
 * Stock adjustment reasons; only Other is named, with value 3.
 */
namespace FiscalApp.Models
{
    public enum StockAdjustmentReason
    {
        Other = 3,
    }
}
