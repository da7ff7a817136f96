namespace FiscalApp.Models.InventoryModels
{
    public class PackingQueueRow
    {

    }
}
