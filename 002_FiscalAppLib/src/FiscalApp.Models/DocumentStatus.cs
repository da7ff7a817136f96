/*
 * Generic document states whose numbers are copied from other status enums, so each matches its
 * source; Void equals CreditNoteStatus.Void, which is 5.
 */
namespace FiscalApp.Models
{
    public enum DocumentStatus
    {
        Initiated = (int)StockTransferStatus.Initiated,
        Posted = (int)BillStatus.Open,
        Final = (int)InventoryModels.InventoryAdjustmentStatus.Posted,
        Cancelled = (int)StockTransferStatus.Cancelled,
        Void = (int)CreditNoteStatus.Void,
    }
}
