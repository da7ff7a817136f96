namespace FiscalApp.Models.CompanyModels
{
    public class LibPrintTemplate
    {
        public string Description { get; set; }
        public string HtmlContent { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsBuiltIn { get; set; }
        public string Name { get; set; }
        public string Orientation { get; set; }
        public string PageSize { get; set; }
        public int SourceCompanyId { get; set; }
        public int VchTypeId { get; set; }
    }
}
