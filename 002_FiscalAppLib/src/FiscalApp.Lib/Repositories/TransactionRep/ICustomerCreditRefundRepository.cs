using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Repository for customer credits and refunds.
    ///
    /// AVAILABLE CREDIT is derived, not stored:
    /// (unapplied credit-note balances) − (refunds paid out) + (refund-cancel credit-backs).
    /// </summary>
    public interface ICustomerCreditRefundRepository
    {
        /// <summary>Total spendable credit for the customer. Used by the refund form's validation and balance display.</summary>
        Task<decimal> GetAvailableCreditAsync(int customerId);

        /// <summary>
        /// Saves a refund document and its credit-spend line.
        /// Spends credits oldest-first; posts the cash entry when RefundMode=CashRefund.
        /// </summary>
        Task<bool> AddAsync(CustomerCreditRefund model);

        /// <summary>Loads a refund with its spend lines and the resolved credit-note/refund references.</summary>
        Task<CustomerCreditRefund> GetByIdAsync(int id);

        /// <summary>List page with the spent amount and resolved customer/bank names.</summary>
        Task<IEnumerable<CustomerCreditRefund>> GetAllAsync();

        /// <summary>
        /// List filtered by the common <see cref="TransactionListFilter"/>
        /// (search + date window + branch). Credit notes don't use the
        /// receipt-only mode filter.
        /// </summary>
        Task<IEnumerable<CustomerCreditRefund>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds);

        /// <summary>One customer's refund history, for the customer ledger.</summary>
        Task<IEnumerable<CustomerCreditRefund>> GetForCustomerAsync(int customerId);

        /// <summary>Cancels the refund AND restores the credits it spent. Idempotent.</summary>
        Task<bool> CancelAsync(int id, string reason, int userId);
    }
}
