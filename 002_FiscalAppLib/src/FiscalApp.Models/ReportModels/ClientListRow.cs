namespace FiscalApp.Models.ReportModels
{
    public class ClientListRow
    {

    }
}
