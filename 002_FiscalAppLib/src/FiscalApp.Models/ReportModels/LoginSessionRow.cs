namespace FiscalApp.Models.ReportModels
{
    public class LoginSessionRow
    {

    }
}
