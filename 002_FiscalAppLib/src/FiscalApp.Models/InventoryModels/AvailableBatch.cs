namespace FiscalApp.Models.InventoryModels
{
    public class AvailableBatch
    {

    }
}
