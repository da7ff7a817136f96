namespace FiscalApp.Models.ReportModels
{
    public class PackagingConsumptionRow
    {

    }
}
