/*
 * Generic contract for transaction documents of type T: list all, list by a filter limited to the
 * caller's accessible branch ids, list by client, fetch one by id, add, update, and a separate
 * model validation step.
 */
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public interface ITransactionRepository<T> where T : class
    {
        Task<IEnumerable<T>> GetAllAsync();
        /// <summary>
        /// Get all transactions based on filter
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="accessibleBranchIds"></param>
        /// <returns>T collection</returns>
        Task<IEnumerable<T>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds);
        Task<IEnumerable<T>> GetAllByClientAsync(int ClientId);
        /// <summary>
        /// May return null when no transaction has this id.
        /// </summary>
        Task<T?> GetByIdAsync(int id);
        Task<bool> AddAsync(T model);
        Task<bool> UpdateAsync(T model);
        Task<bool> ValidateAndOptimizeModelAsync(T model);
    }
}
