namespace FiscalApp.Models.CompanyModels
{
    public class LibEmailTemplate
    {
        public string BodyHtml { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsBuiltIn { get; set; }
        public string Name { get; set; }
        public int SourceCompanyId { get; set; }
        public string Subject { get; set; }
        public int VchTypeId { get; set; }
    }
}
