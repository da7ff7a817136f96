/*
 * Dispatch progress: pending, partially dispatched, dispatched, over-dispatched, numbered 1 to 4.
 */
namespace FiscalApp.Models
{
    public enum DispatchStatus
    {
        Pending = 1,
        PartiallyDispatched = 2,
        Dispatched = 3,
        OverDispatched = 4,
    }
}
