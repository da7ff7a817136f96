namespace FiscalApp.Models
{
    public enum ItemTrackingMethod
    {
        Batch = 1,
        Normal,
    }
}
