/*
 * Describes a date range with a display label.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisPeriodInfo
    {
        public DateTime FromDate { get; set; }
        public string Label { get; set; }
        public DateTime ToDate { get; set; }
    }
}
