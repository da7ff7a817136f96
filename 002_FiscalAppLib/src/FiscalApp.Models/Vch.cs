namespace FiscalApp.Models
{
    public enum Vch
    {
        InventoryUsage = 1,
    }
}
