namespace FiscalApp.Models.ReportModels
{
    public class BOMListRow
    {

    }
}
