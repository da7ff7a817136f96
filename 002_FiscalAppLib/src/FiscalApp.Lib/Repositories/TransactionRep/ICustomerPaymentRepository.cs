using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    public interface ICustomerPaymentRepository
    {
        /// <summary>
        /// A customerId of 0 is the default, used when no customer is given.
        /// </summary>
        Task<IEnumerable<CustomerPaymentMaster>> GetAllAsync(int customerId = 0);

        /// <summary>
        /// Branch scoping comes only through accessibleBranchIds. GetAllAsync takes no branch list.
        /// </summary>
        Task<IEnumerable<CustomerPaymentMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds);

        Task<CustomerPaymentMaster> GetByIdAsync(int id);

        /// <summary>
        /// Invoices/vouchers/opening balances with outstanding due,
        /// for the allocation grid. excludePaymentId > 0 excludes that receipt.
        /// Branch-scoped for both lists. Open credits live on the open-credit
        /// endpoint, not here.
        /// </summary>
        Task<IEnumerable<InvoiceDueDto>> GetUnpaidDueItemsAsync(int customerId, int excludePaymentId = 0);

        /// <summary>
        /// The customer's open credit notes (remaining balance only), for the
        /// receipt's credit-knockoff selection. <paramref name="openOnly"/>
        /// true = "Open Credit" pick (balance remaining); false = "All Credit".
        /// </summary>
        Task<IEnumerable<CustomerOpenCreditDto>> GetOpenCreditsAsync(int customerId, bool openOnly = true);

        /// <summary>
        /// Add recomputes ProfitLoss, AmountBalanceDC and AmountAdvBalanceDC the same way
        /// UpdateAsync does.
        /// </summary>
        Task<bool> AddAsync(CustomerPaymentMaster model);

        /// <summary>
        /// Update existing receipt: header + detail replacement + adv rows +
        /// re-post from the original voucher date. ProfitLoss, AmountBalanceDC
        /// and AmountAdvBalanceDC are recomputed inside, same as add.
        /// </summary>
        Task<bool> UpdateAsync(CustomerPaymentMaster model);

        Task<bool> CancelAsync(int id, string reason, int userId);
    }
}
