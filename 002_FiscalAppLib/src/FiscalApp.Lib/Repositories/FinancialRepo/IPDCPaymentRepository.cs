/*
 * Declares add, update and lookup calls for PDC payments, plus three calls that close one out:
 * clear, bounce and cancel. Bounce and cancel each take a reason and the acting user.
 */
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    public interface IPDCPaymentRepository
    {
        Task<bool> AddAsync(PDCPaymentMaster model);
        Task<bool> UpdateAsync(PDCPaymentMaster model);
        /// <summary>
        /// Clearing names the account the money is cleared from and the date it cleared, along with
        /// the acting user.
        /// </summary>
        Task<bool> ClearAsync(
            int id,
            int clearedFromAccId,
            DateTime clearedDate,
            int userId
        );
        Task<bool> BounceAsync(int id, string reason, int userId);
        Task<bool> CancelAsync(int id, string reason, int userId);
        Task<PDCPaymentMaster?> GetByIdAsync(int id);
        Task<IEnumerable<PDCPaymentMaster>> GetAllAsync();
        Task<IEnumerable<PDCPaymentMaster>> GetFiltered(
            TransactionListFilter filter,
            List<int> accessibleBranchIds
        );
    }
}
