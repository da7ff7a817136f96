namespace FiscalApp.Models.ReportModels
{
    public class AnalysisFigures
    {
        public decimal Cancelled { get; set; }
        public decimal CancelledInvoices { get; set; }
        public decimal Cost { get; set; }
        public decimal Customers { get; set; }
        public int GrossProfit { get; set; }
        public decimal GrossSales { get; set; }
        public decimal Invoices { get; set; }
        public decimal MarginPercent { get; set; }
        public decimal NetSales { get; set; }
        public decimal Quantity { get; set; }
        public decimal Returns { get; set; }
        // TODO method Value: decimalx1; global::__Ph.AnalysisPivot__RowTotals__Ex1 | global::__Ph.AnalysisRequest__Measure__P
    }
}
