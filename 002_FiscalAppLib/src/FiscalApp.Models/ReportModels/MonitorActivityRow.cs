namespace FiscalApp.Models.ReportModels
{
    public class MonitorActivityRow
    {

    }
}
