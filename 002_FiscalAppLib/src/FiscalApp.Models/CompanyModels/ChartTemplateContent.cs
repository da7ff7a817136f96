namespace FiscalApp.Models.CompanyModels
{
    public class ChartTemplateContent
    {
        public List<ChartTemplateAccount> Accounts { get; set; }
        public string Preferences { get; set; }
    }
}
