namespace FiscalApp.Models.VanSaleModels
{
    public class VanMonitorRow
    {
        public double? Accuracy { get; set; }
        public int CustomersVisited { get; set; }
        public double? Heading { get; set; }
        public int InvoiceCount { get; set; }
        public DateTime LastSeenAt { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public decimal ReceivedAmount { get; set; }
        public int RouteId { get; set; }
        public decimal SalesAmount { get; set; }
        public int SessionId { get; set; }
        public string SessionStatus { get; set; }
        public double Speed { get; set; }
        public string Status { get; set; }
    }
}
