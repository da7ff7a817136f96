namespace FiscalApp.Models.InventoryModels
{
    public enum BOMType
    {
        Packing = 1,
        Production,
    }
}
