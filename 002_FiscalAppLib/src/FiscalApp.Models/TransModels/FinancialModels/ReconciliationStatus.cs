namespace FiscalApp.Models.TransModels.FinancialModels
{
    public enum ReconciliationStatus
    {
        Draft = 1,
    }
}
