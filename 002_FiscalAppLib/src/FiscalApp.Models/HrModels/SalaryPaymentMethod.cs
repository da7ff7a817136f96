namespace FiscalApp.Models.HrModels
{
    public enum SalaryPaymentMethod
    {
        Bank = 1,
        BankTransfer,
        Cash,
    }
}
