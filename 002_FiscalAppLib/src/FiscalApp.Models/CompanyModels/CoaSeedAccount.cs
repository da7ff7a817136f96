namespace FiscalApp.Models.CompanyModels
{
    public class CoaSeedAccount
    {

    }
}
