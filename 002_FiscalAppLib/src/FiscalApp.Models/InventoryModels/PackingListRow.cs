namespace FiscalApp.Models.InventoryModels
{
    public class PackingListRow
    {

    }
}
