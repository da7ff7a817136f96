namespace FiscalApp.Models.MasterModels
{
    public enum ItemTypes
    {
        Assembly = 1,
        Combo,
        Inventory,
        MenuItem,
    }
}
