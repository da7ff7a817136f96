/*
 * Request data for adding a client: name, phone, bill address, route id, adding user, and decimal
 * latitude, longitude and accuracy.
 */
namespace FiscalApp.Models.MasterModels
{
    public class AddClientFromVanRequest
    {
        public string BillAddress { get; set; }
        public string? ClientName { get; set; }
        public decimal LocationAccuracy { get; set; }
        public decimal LocationLat { get; set; }
        public decimal LocationLng { get; set; }
        public string PhoneNo { get; set; }
        public int RouteId { get; set; }
        public int UserIdAdd { get; set; }
    }
}
