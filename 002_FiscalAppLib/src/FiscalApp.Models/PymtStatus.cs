/*
 * Cancelled takes its number from CustomerPaymentStatus.Cancelled.
 */
namespace FiscalApp.Models
{
    public enum PymtStatus
    {
        Cancelled = (int)CustomerPaymentStatus.Cancelled,
    }
}
