/*
 * Request to add a region to a country, with its names.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class SetupRegionRequest
    {
        public int CountryId { get; set; }
        public string? Name { get; set; }
        public string RegionalName { get; set; }
    }
}
