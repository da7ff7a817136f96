/*
 * One stock transfer in transit in a reset preview, with its voucher, date, source and destination
 * warehouses and value.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class StockResetTransferRow
    {
        public int Id { get; set; }
        public string FullVchNo { get; set; }
        public DateTime VchDateTime { get; set; }
        public string? SourceWarehouseName { get; set; }
        public string? DestWarehouseName { get; set; }
        public decimal Value { get; set; }
    }
}
