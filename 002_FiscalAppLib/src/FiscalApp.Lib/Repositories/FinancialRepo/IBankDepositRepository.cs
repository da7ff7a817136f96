/*
 * Declares add, update, cancel, delete and lookup calls for bank deposits, with a list filtered by
 * branch. It also reads customer payments, taken from the sales models, that have not yet been
 * deposited.
 */
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    public interface IBankDepositRepository
    {
        Task<bool> AddAsync(BankDepositMaster model);
        Task<bool> CancelAsync(int id, string reason, int userId);
        Task<BankDepositMaster?> GetByIdAsync(int id);
        Task<IEnumerable<BankDepositMaster>> GetAllAsync();
        Task<IEnumerable<BankDepositMaster>> GetFiltered(
            TransactionListFilter filter,
            List<int> accessibleBranchIds
        );
        /// <summary>
        /// Both arguments default to null, so a plain call passes no currency and no deposit to
        /// exclude.
        /// </summary>
        Task<IEnumerable<CustomerPaymentMaster>> GetUndepositedPaymentsAsync(
            int? currencyId = null,
            int? excludeDepositId = null
        );

        Task<bool> DeleteAsync(int id, int userId);
        Task<bool> UpdateAsync(BankDepositMaster model);
    }
}
