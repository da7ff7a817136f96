namespace FiscalApp.Models
{
    public enum PymtStatus
    {
        Cancelled = 1,
    }
}
