namespace FiscalApp.Models.InventoryModels
{
    public class DispatchHistoryRow
    {

    }
}
