/*
 * Says whether a bank deposit line comes from an invoice or a payment.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    // TblBankDepositDetail.SourceType
    public enum BankDepositSourceType
    {
        Invoice = 1,
        Payment = 2,
    }
}
