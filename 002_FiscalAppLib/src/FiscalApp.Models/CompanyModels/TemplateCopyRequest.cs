/*
 * Template copy items, an IsEmail flag and optional source company id.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class TemplateCopyRequest
    {
        public bool IsEmail { get; set; }
        public List<TemplateCopyItem> Items { get; set; } = new();
        public int? SourceCompanyId { get; set; }
    }
}
