namespace FiscalApp.Models.ReportModels
{
    public class PriceListPriceRow
    {

    }
}
