/*
 * Goods receipt lifecycle values 1 to 5; Void is an alias of Canceled.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    // TblGoodsReceiptMaster.Status
    public enum GoodsReceiptStatus
    {
        Draft = 1,
        Received = 2,
        Billed = 3,
        Closed = 4,
        Canceled = 5,
        Void = Canceled,
    }
}
