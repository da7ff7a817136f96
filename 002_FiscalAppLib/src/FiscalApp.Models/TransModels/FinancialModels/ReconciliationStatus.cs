/*
 * Bank reconciliation states: Draft (1) and Completed (2).
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    // TblBankReconciliation.Status
    public enum ReconciliationStatus
    {
        Draft = 1,
        Completed = 2,
    }
}
