/*
 * Payment states: posted (1) or cancelled (2).
 */
namespace FiscalApp.Models.HrModels
{
    // TblSalaryPayment.Status
    public enum SalaryPaymentStatus
    {
        Posted = 1,
        Cancelled = 2,
    }
}
