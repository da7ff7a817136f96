/*
 * One invoice as a counter lists it: voucher number, time, mode, customer, tax-inclusive total,
 * status and creator, with the strings nullable.
 */
namespace FiscalApp.Models.CounterModels
{
    public class CounterInvoiceRow
    {
        public int Id { get; set; }
        public string? FullVchNo { get; set; }
        public DateTime VchDateTime { get; set; }
        public InvoiceMode InvoiceMode { get; set; }
        public string? CustomerName { get; set; }
        public decimal TotalAmountWithTax { get; set; }
        public InvoiceStatus Status { get; set; }
        public string? CreatedBy { get; set; }
    }
}
