/*
 * Company settings for invoice- and line-level dimensions, held as strings.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class CompanyManagement
    {
        public string InvoiceLevelDimensionsEnabled { get; set; }
        public string LineLevelDimensionsEnabled { get; set; }
    }
}
