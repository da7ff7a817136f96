namespace FiscalApp.Models.HrModels
{
    public enum SalaryPaymentStatus
    {
        Cancelled = 1,
    }
}
