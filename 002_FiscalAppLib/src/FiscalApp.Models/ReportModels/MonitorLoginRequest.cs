namespace FiscalApp.Models.ReportModels
{
    public class MonitorLoginRequest
    {
        public DateTime FromDate { get; set; }
        public bool IncludeFailed { get; set; }
        public string Take { get; set; }
        public int UserId { get; set; }
    }
}
