namespace FiscalApp.Models
{
    public enum DispatchStatus
    {
        Dispatched = 1,
        OverDispatched,
        PartiallyDispatched,
        Pending,
    }
}
