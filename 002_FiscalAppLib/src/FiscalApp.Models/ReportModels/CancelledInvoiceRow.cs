namespace FiscalApp.Models.ReportModels
{
    public class CancelledInvoiceRow
    {
        public string CancelReason { get; set; }
        public string ReasonGroup { get; set; }
    }
}
