/*
 * Stores customer opening balances: add, update, cancel with a reason and acting user, fetch by
 * record id or by customer, list all, and an import path that upserts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using FiscalApp.Models.CustomerModels;

namespace FiscalApp.Lib.Repositories.CustomerRepo
{
    public interface ICustomerOpeningBalanceRepository
    {
        Task<bool> AddAsync(CustomerOpeningBalanceMaster model);

        Task<bool> UpdateAsync(CustomerOpeningBalanceMaster model);

        /// <summary>Cancels the opening balance.</summary>
        Task<bool> CancelAsync(int id, string reason, int userId);
        /// <summary>
        /// May return null when no record has this id.
        /// </summary>
        Task<CustomerOpeningBalanceMaster?> GetByIdAsync(int id);

        /// <summary>
        /// Looks up by customer id rather than record id; may return null.
        /// </summary>
        Task<CustomerOpeningBalanceMaster?> GetByCustomerIdAsync(int customerId);

        Task<IEnumerable<CustomerOpeningBalanceMaster>> GetAllAsync();

        /// <summary>
        /// Import upsert: existing opening balance for the customer → update; otherwise add.
        /// </summary>
        Task<OpeningBalanceUpsertResult> UpsertFromImportAsync(CustomerOpeningBalanceMaster model);
    }
}
