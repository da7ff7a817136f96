/*
 * An invoice as loaded for a return: its voucher details, order number, customer and total, with
 * the lines that can be picked as PosReturnLine entries.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosReturnSource
    {
        public int InvoiceId { get; set; }
        public string? FullVchNo { get; set; }
        public DateTime VchDateTime { get; set; }
        public int OrderNo { get; set; }
        public string? CustomerName { get; set; }
        public decimal TotalAmount { get; set; }
        public List<PosReturnLine> Lines { get; set; } = new();
    }
}
