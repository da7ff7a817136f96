namespace FiscalApp.Models.InventoryModels
{
    public enum BOMLineSourceType
    {
        BOM = 1,
        Item,
    }
}
