/*
 * Declares add, update, cancel and lookup calls for fund transfers, with a list filtered by branch
 * and a query for an account balance.
 */
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    public interface IFundTransferRepository
    {
        Task<bool> AddAsync(FundTransferMaster model);
        Task<bool> UpdateAsync(FundTransferMaster model);
        Task<bool> CancelAsync(int id, string reason, int userId);
        Task<FundTransferMaster?> GetByIdAsync(int id);
        Task<IEnumerable<FundTransferMaster>> GetAllAsync();
        Task<IEnumerable<FundTransferMaster>> GetFiltered(
            TransactionListFilter filter,
            List<int> accessibleBranchIds
        );
        /// <summary>
        /// asOfDate defaults to null, so a caller may ask for a balance without naming a date.
        /// </summary>
        Task<decimal> GetAccountBalanceAsync(int accId, DateTime? asOfDate = null);
    }
}
