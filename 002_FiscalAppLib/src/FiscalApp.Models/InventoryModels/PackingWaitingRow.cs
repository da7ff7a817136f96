namespace FiscalApp.Models.InventoryModels
{
    public class PackingWaitingRow
    {

    }
}
