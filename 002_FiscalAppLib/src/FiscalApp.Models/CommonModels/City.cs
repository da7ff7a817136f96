/*
 * A city with the ids of its country and region, and its names.
 */
namespace FiscalApp.Models.CommonModels
{
    public class City
    {
        public int CountryId { get; set; }
        public int Id { get; set; }
        public string? Name { get; set; }
        public int RegionId { get; set; }
        public string RegionalName { get; set; }
    }
}
