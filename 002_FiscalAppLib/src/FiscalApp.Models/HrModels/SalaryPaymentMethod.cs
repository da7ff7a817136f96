/*
 * Pay methods; Bank is an alias of BankTransfer (1).
 */
namespace FiscalApp.Models.HrModels
{
    // TblEmployeeHr.PaymentMethod
    public enum SalaryPaymentMethod
    {
        BankTransfer = 1,
        Bank = BankTransfer,
        Cash = 2,
        SalaryCard = 3,
    }
}
