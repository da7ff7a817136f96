/*
 * Holds a count and total value for one reason, which may be null.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisReasonRow
    {
        public int Count { get; set; }
        public string? Reason { get; set; }
        public decimal Value { get; set; }
    }
}
