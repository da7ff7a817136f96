namespace FiscalApp.Models
{
    public enum TrackingMethod
    {
        Batch = 1,
    }
}
