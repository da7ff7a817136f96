namespace FiscalApp.Models.TransModels.FinancialModels
{
    public enum BankDepositSourceType
    {
        Invoice = 1,
        Payment,
    }
}
