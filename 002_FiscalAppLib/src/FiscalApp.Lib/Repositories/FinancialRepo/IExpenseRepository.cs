/*
 * Declares storage for expenses: reads of all records, of a branch-filtered set or of one record,
 * single and batch adds, update, and cancel with a reason and user id.
 */
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    public interface IExpenseRepository
    {
        Task<IEnumerable<Expense>> GetAllAsync();
        Task<IEnumerable<Expense>> GetFiltered(
            TransactionListFilter filter,
            List<int> accessibleBranchIds
        );
        Task<Expense?> GetByIdAsync(int id);
        Task<bool> AddAsync(Expense model);
        /// <summary>
        /// Takes a whole list in one call and returns one bool for it.
        /// </summary>
        Task<bool> AddBatchAsync(List<Expense> models);
        Task<bool> UpdateAsync(Expense model);
        Task<bool> CancelAsync(int id, string reason, int userId);
    }
}
