/*
 * A library print template for one voucher type: name, description, HTML, page size and
 * orientation, built-in and active flags, timestamps, and the optional source company id and name.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class LibPrintTemplate
    {
        public int Id { get; set; }
        public int VchTypeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string HtmlContent { get; set; }
        public string PageSize { get; set; }
        public string Orientation { get; set; }
        public bool IsBuiltIn { get; set; }
        public bool IsActive { get; set; }
        public int? SourceCompanyId { get; set; }
        public string? SourceCompanyName { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
