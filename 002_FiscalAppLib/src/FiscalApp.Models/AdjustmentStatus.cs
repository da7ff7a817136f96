namespace FiscalApp.Models
{
    public enum AdjustmentStatus
    {
        Posted = 1,
    }
}
