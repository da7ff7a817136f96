/*
 * Places a customer on a route at a position in the visit order, with the customer's name, code
 * and optional coordinates.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class RouteCustomer
    {
        public int Id { get; set; }
        public int RouteId { get; set; }
        public int CustomerId { get; set; }
        public int VisitOrder { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerCode { get; set; }
        public decimal? LocationLat { get; set; }
        public decimal? LocationLng { get; set; }
    }
}
