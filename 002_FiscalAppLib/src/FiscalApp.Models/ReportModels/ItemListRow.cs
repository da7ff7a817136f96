namespace FiscalApp.Models.ReportModels
{
    public class ItemListRow
    {

    }
}
