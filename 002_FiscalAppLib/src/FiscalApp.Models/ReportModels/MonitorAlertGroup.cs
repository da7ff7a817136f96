/*
 * Holds one alert group: key, title, severity, count, optional amount and note, and its list of
 * alert items.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MonitorAlertGroup
    {
        public decimal? Amount { get; set; }
        public int Count { get; set; }
        public List<MonitorAlertItem> Items { get; set; } = new();
        public string Key { get; set; }
        public string? Note { get; set; }
        public string Severity { get; set; }
        public string Title { get; set; }
    }
}
