/*
 * Picks a company's template by id and IsEmail flag, with a name and description for it.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class TemplateFromCompanyRequest
    {
        public int CompanyId { get; set; }
        public string Description { get; set; }
        public bool IsEmail { get; set; }
        public string Name { get; set; }
        public int TemplateId { get; set; }
    }
}
