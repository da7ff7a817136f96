namespace FiscalApp.Models.CompanyModels
{
    public class DashboardCompanyRow
    {

    }
}
