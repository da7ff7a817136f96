namespace FiscalApp.Models
{
    public enum DocumentStatus
    {
        Cancelled = 1,
        Final,
        Initiated,
        Void,
    }
}
