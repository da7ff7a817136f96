namespace FiscalApp.Models.ReportModels
{
    public class DayBookRow
    {
        public decimal Amount { get; set; }
        public string Kind { get; set; }
        public string KindLabel { get; set; }
        public decimal Total { get; set; }
    }
}
