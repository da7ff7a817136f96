namespace FiscalApp.Models.CompanyModels
{
    public class CompanyTemplateItem
    {

    }
}
