/*
 * Declares add, update and lookup calls for PDC receipts, with clear, bounce and cancel calls that
 * match the PDC payment repository member for member.
 */
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    public interface IPDCReceiptRepository
    {
        Task<bool> AddAsync(PDCReceiptMaster model);
        Task<bool> UpdateAsync(PDCReceiptMaster model);
        /// <summary>
        /// Here the account argument is the account the money is cleared into, the reverse of
        /// clearedFromAccId on the payment side.
        /// </summary>
        Task<bool> ClearAsync(
            int id,
            int clearedToAccId,
            DateTime clearedDate,
            int userId
        );
        Task<bool> BounceAsync(int id, string reason, int userId);
        Task<bool> CancelAsync(int id, string reason, int userId);
        Task<PDCReceiptMaster?> GetByIdAsync(int id);
        Task<IEnumerable<PDCReceiptMaster>> GetAllAsync();
        Task<IEnumerable<PDCReceiptMaster>> GetFiltered(
            TransactionListFilter filter,
            List<int> accessibleBranchIds
        );
    }
}
