namespace FiscalApp.Models.ReportModels
{
    public class BOMComponentRow
    {

    }
}
