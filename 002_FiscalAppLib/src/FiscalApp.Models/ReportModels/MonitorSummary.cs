/*
 * Holds headline monitor counts: active and online users, documents created and cancelled, invoice
 * count, and sales, received and paid amounts.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MonitorSummary
    {
        public int ActiveUsers { get; set; }
        public int DocumentsCancelled { get; set; }
        public int DocumentsCreated { get; set; }
        public int InvoiceCount { get; set; }
        public int OnlineUsers { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal ReceivedAmount { get; set; }
        public decimal SalesAmount { get; set; }
    }
}
