namespace FiscalApp.Models.MasterModels
{
    public class ItemSalesHistoryRow
    {

    }
}
