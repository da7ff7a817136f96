/*
 * Declares reads, add, update and cancel for journal vouchers. The filtered list takes the branch
 * ids the caller may see, while GetAllAsync takes none.
 */
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.FinancialRepo
{
    public interface IJournalVoucherRepository
    {
        Task<IEnumerable<JournalVoucherMaster>> GetAllAsync();
        Task<IEnumerable<JournalVoucherMaster>> GetFiltered(
            TransactionListFilter filter,
            List<int> accessibleBranchIds
        );
        Task<JournalVoucherMaster?> GetByIdAsync(int id);
        Task<bool> AddAsync(JournalVoucherMaster model);
        Task<bool> UpdateAsync(JournalVoucherMaster model);
        /// <summary>
        /// Cancel carries a reason text and the acting user id, as in the other financial
        /// repositories in this folder.
        /// </summary>
        Task<bool> CancelAsync(int id, string reason, int userId);
    }
}
