/*
 * A country's region: ids, names, regional name and subdivision code.
 */
namespace FiscalApp.Models.CommonModels
{
    public class Region
    {
        public int CountryId { get; set; }
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? SubdivisionCode { get; set; }
        public string RegionalName { get; set; }
    }
}
