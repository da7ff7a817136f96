namespace FiscalApp.Models.InventoryModels
{
    public class PackedRecordRow
    {

    }
}
