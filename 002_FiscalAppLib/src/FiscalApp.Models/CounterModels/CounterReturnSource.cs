/*
 * The invoice a counter return starts from: id, voucher number, branch, customer, mode, time,
 * tax-inclusive total and its CounterReturnLine rows, which CounterReturnPick entries point back
 * at by InvoiceDetailId.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.CounterModels
{
    public class CounterReturnSource
    {
        public int BranchId { get; set; }
        public int CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string FullVchNo { get; set; }
        public int InvoiceId { get; set; }
        public InvoiceMode InvoiceMode { get; set; }
        public List<CounterReturnLine> Lines { get; set; }
        public decimal TotalAmountWithTax { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
