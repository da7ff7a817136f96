/*
 * Declares the steps of a bank reconciliation. A reconciliation is started or resumed for an
 * account, branch and statement date. Journal lines are then marked cleared or uncleared, a draft
 * is saved with the ending balance and a note, and the reconciliation is completed.
 */
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    public interface IBankReconciliationRepository
    {
        Task<BankReconciliationMaster?> StartOrResumeAsync(int bankAccId, int branchId, DateTime statementDate, decimal statementEndingBalance, int userId);
        /// <summary>
        /// Journal entry ids are long, while reconciliation ids are int.
        /// </summary>
        Task<bool> ToggleLineAsync(int reconciliationId, long journalEntryId, bool isCleared, int userId);
        Task<bool> SaveDraftAsync(int reconciliationId, decimal statementEndingBalance, string? note, int userId);
        Task<bool> CompleteAsync(int reconciliationId, int userId);
        Task<BankReconciliationMaster?> GetByIdAsync(int id);
        Task<IEnumerable<BankReconciliationMaster>> GetAllAsync();
    }
}
