namespace FiscalApp.Models.TransModels.FinancialModels
{
    public enum GoodsReceiptStatus
    {
        Billed = 1,
        Canceled,
        Closed,
        Draft,
        Received,
        Void,
    }
}
