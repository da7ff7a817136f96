/*
 * Purchase-order states numbered 1 to 5; a default zero matches none.
 */
namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public enum PurchaseOrderStatus
    {
        Draft = 1,
        Open = 2,
        PartiallyConverted = 3,
        FullyConverted = 4,
        Cancelled = 5,
    }
}
