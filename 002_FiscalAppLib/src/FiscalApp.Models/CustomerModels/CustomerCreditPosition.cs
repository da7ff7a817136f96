/*
 * A customer's credit standing: whether cash and credit invoices are allowed, the credit limit,
 * the credit invoice count limit, the open credit invoice count, and the balances NetBalance is
 * built from.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class CustomerCreditPosition
    {
        public bool AllowCashInvoice { get; set; }
        public bool AllowCreditInvoice { get; set; }
        public int CreditInvoiceLimit { get; set; }
        public decimal CreditLimit { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        // What the customer owes: open credit invoices and opening balance, less unused credits.
        public decimal NetBalance => OpenInvoiceBalance + OpeningBalance - UnusedCredits;
        public int OpenCreditInvoices { get; set; }
        public decimal OpenInvoiceBalance { get; set; }
        public decimal OpeningBalance { get; set; }
        /// <summary>
        /// With 500 in open invoices, 200 opening balance and 100 unused credits, NetBalance is
        /// 600; credits larger than the other two make it negative.
        /// </summary>
        public decimal UnusedCredits { get; set; }
    }
}
