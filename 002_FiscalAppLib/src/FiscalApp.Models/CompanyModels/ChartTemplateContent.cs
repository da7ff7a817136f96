/*
 * A chart template's account list and string preference map, both initialised empty.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class ChartTemplateContent
    {
        public List<ChartTemplateAccount> Accounts { get; set; } = new();
        public Dictionary<string, string> Preferences { get; set; } = new();
    }
}
