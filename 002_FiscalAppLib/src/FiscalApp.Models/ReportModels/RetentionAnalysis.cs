/*
 * Customer retention result for a period against a compare period, with per-customer rows,
 * per-status summaries and a retention percentage.
 */
namespace FiscalApp.Models.ReportModels
{
    public class RetentionAnalysis
    {
        public AnalysisPeriodInfo ComparePeriod { get; set; }
        public List<RetentionCustomerRow> Customers { get; set; } = new();
        public AnalysisPeriodInfo Period { get; set; }
        public decimal RetentionPercent { get; set; }
        public List<RetentionStatusSummary> Summary { get; set; } = new();
    }
}
