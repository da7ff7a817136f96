/*
 * Sales-order states 1 to 5; a default zero matches none.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum SalesOrderStatus
    {
        Draft = 1,
        Open = 2,
        PartiallyConverted = 3,
        FullyConverted = 4,
        Cancelled = 5,
    }
}
