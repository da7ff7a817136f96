/*
 * Holds one alert entry: label and optional sub-label, badge and amount, and the referenced
 * record's id and type.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MonitorAlertItem
    {
        public decimal? Amount { get; set; }
        public string? Badge { get; set; }
        public string Label { get; set; }
        public int RefId { get; set; }
        public string? RefType { get; set; }
        public string? SubLabel { get; set; }
    }
}
