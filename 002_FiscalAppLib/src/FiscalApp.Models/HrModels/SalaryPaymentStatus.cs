namespace FiscalApp.Models.HrModels
{
    // TblSalaryPayment.Status
    public enum SalaryPaymentStatus
    {
        Cancelled = 2,
    }
}
