/*
 * Only three stored values: Draft 1, Approved 2 with three other names, Cancelled 3 with three
 * other names.
 */
namespace FiscalApp.Models
{
    public enum BillStatus
    {
        Draft = 1,
        Approved = 2,
        Open = Approved,
        Confirmed = Approved,
        Posted = Approved,
        Cancelled = 3,
        Canceled = Cancelled,
        Void = Cancelled,
        Reversed = Cancelled,
    }
}
