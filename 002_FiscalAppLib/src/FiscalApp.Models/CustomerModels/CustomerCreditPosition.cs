namespace FiscalApp.Models.CustomerModels
{
    public class CustomerCreditPosition
    {
        public int CreditInvoiceLimit { get; set; }
        public decimal CreditLimit { get; set; }
        public string CustomerName { get; set; }
        public decimal NetBalance { get; set; }
        public int OpenCreditInvoices { get; set; }
        public decimal OpenInvoiceBalance { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal UnusedCredits { get; set; }
    }
}
