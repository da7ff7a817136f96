namespace FiscalApp.Models.ReportModels
{
    public class InvoiceDetailsRow
    {
        public int BalanceDue { get; set; }
        public int DaysOverdue { get; set; }
        public DateTime DueDate { get; set; }
        public decimal Paid { get; set; }
        public string StatusText { get; set; }
        public decimal Total { get; set; }
    }
}
