/*
 * Gives one van's row on a monitor: the van, its driver, branch and route; its day session, if
 * any, with id, numeric status, business date and open and close times; the count of route
 * customers; invoice count, sales and received amounts and customers visited; and the last known
 * position, heading and speed with when it was seen. The session and position fields are nullable,
 * so a row can stand for a van with no session or no fix. Status is a string, separate from
 * SessionStatus.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class VanMonitorRow
    {
        public int VanId { get; set; }
        public string? VanCode { get; set; }
        public string? VanName { get; set; }
        public string? VehiclePlateNo { get; set; }
        public string? DriverName { get; set; }
        public string? BranchName { get; set; }
        public int? RouteId { get; set; }
        public string? RouteName { get; set; }
        public int? SessionId { get; set; }
        public int? SessionStatus { get; set; }
        public DateTime? BusinessDate { get; set; }
        public DateTime? OpenedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
        public int RouteCustomers { get; set; }
        public string Status { get; set; }
        public int InvoiceCount { get; set; }
        public decimal SalesAmount { get; set; }
        public decimal ReceivedAmount { get; set; }
        public int CustomersVisited { get; set; }
        public double? Lat { get; set; }
        public double? Lng { get; set; }
        public double? Accuracy { get; set; }
        public double? Heading { get; set; }
        public double? Speed { get; set; }
        public DateTime? LastSeenAt { get; set; }
    }
}
