/*
 * Request to make a chart template from a given company, with name, description and business type.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class ChartFromCompanyRequest
    {
        public string BusinessType { get; set; }
        public int CompanyId { get; set; }
        public string Description { get; set; }
        public string? Name { get; set; }
    }
}
