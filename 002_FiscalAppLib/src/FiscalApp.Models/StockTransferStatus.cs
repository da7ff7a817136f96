/*
 * Stock transfer lifecycle values: Initiated 1, Accepted 2, Cancelled 3.
 */
namespace FiscalApp.Models
{
    // TblStockTransfer.Status
    public enum StockTransferStatus
    {
        Initiated = 1,
        Accepted = 2,
        Cancelled = 3,
    }
}
