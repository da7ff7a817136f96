/*
 * Defines storage and lookup for refunds of vendor credit, together with a query that returns a
 * vendor's available credit as a decimal.
 */
using FiscalApp.Models;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    public interface IVendorCreditRefundRepository
    {
        Task<decimal> GetAvailableCreditAsync(int vendorId);
        Task<bool> AddAsync(VendorCreditRefund model);
        Task<VendorCreditRefund?> GetByIdAsync(int id);
        Task<IEnumerable<VendorCreditRefund>> GetAllAsync();
        /// <summary>
        /// Listing is narrowed both by the list filter and by the branch ids the caller passes in.
        /// </summary>
        Task<IEnumerable<VendorCreditRefund>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds);
        Task<bool> CancelAsync(int id, string reason, int userId);
        Task<IEnumerable<VendorCreditRefund>> GetAllByClientAsync(int ClientId);
    }
}
