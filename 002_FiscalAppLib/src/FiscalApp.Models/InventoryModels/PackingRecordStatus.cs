namespace FiscalApp.Models.InventoryModels
{
    public enum PackingRecordStatus
    {
        Cancelled = 1,
        Finalized,
    }
}
