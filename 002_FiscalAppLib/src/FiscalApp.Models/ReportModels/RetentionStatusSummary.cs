namespace FiscalApp.Models.ReportModels
{
    public class RetentionStatusSummary
    {
        public string CompareNetSales { get; set; }
        public int Customers { get; set; }
        public string NetSales { get; set; }
        public RetentionStatus Status { get; set; }
    }
}
