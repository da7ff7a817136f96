namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class BankReconciliationCandidateLine
    {

    }
}
