namespace FiscalApp.Models.ReportModels
{
    public class SalesTargetYear
    {
        public string Lines { get; set; }
        public SalesTargetType TargetType { get; set; }
        public int Year { get; set; }
    }
}
