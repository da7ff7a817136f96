/*
 * Request to add a city under a region and country, with its names.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class SetupCityRequest
    {
        public int CountryId { get; set; }
        public string? Name { get; set; }
        public int RegionId { get; set; }
        public string RegionalName { get; set; }
    }
}
