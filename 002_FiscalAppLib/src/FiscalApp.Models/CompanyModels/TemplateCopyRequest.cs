namespace FiscalApp.Models.CompanyModels
{
    public class TemplateCopyRequest
    {
        public bool IsEmail { get; set; }
        public string Items { get; set; }
        public int SourceCompanyId { get; set; }
    }
}
