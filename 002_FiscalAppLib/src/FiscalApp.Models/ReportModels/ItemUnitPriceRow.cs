namespace FiscalApp.Models.ReportModels
{
    public class ItemUnitPriceRow
    {

    }
}
