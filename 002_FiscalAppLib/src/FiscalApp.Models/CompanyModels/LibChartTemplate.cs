/*
 * A chart-of-accounts template in the library: name, business type, country code, description,
 * built-in and active flags, timestamps, account count and optional content.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class LibChartTemplate
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string BusinessType { get; set; }
        public string Description { get; set; }
        public bool IsBuiltIn { get; set; }
        public bool IsActive { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int AccountCount { get; set; }
        public string? CountryCode { get; set; }
        public ChartTemplateContent? Content { get; set; }
    }
}
