/*
 * Describes one past sale of an item: the invoice id, its voucher number and time, the customer,
 * the currency, the unit, and the quantity, rate and discount rate.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ItemSalesHistoryRow
    {
        public string CurrencyCode { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public decimal DiscRate { get; set; }
        public string FullVchNo { get; set; }
        public int InvoiceId { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public int UnitId { get; set; }
        public string UnitName { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
