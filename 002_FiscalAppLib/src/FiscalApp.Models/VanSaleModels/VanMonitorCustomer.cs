/*
 * Gives a customer as seen from a van: identity, coordinates, whether it is on the route and
 * visited, its visit order, and sales and received amounts. Id and VisitOrder are nullable.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class VanMonitorCustomer
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public string? Code { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public bool OnRoute { get; set; }
        public int? VisitOrder { get; set; }
        public bool Visited { get; set; }
        public decimal SalesAmount { get; set; }
        public decimal ReceivedAmount { get; set; }
    }
}
