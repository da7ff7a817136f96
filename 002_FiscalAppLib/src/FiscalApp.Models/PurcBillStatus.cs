/*
 * Posted takes BillStatus.Open's number, so the two compare equal as ints.
 */
namespace FiscalApp.Models
{
    public enum PurcBillStatus
    {
        Posted = (int)BillStatus.Open,
    }
}
