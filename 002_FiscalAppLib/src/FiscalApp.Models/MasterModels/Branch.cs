/*
 * A branch row: id, optional code, name, addresses, region, optional city, and created and updated
 * times.
 */
namespace FiscalApp.Models.MasterModels
{
    public class Branch
    {
        public string Address { get; set; }
        public string? Code { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int RegionId { get; set; }
        public string ShipToAddress { get; set; }
        public int? CityId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
