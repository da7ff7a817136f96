/*
 * Defines reading, saving, updating and cancelling vendor payments, plus lookups of a vendor's
 * unpaid bills and open credits.
 */
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    public interface IVendorPaymentRepository
    {
        Task<IEnumerable<VendorPaymentMaster>> GetAllAsync();

        Task<IEnumerable<VendorPaymentMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds);

        Task<IEnumerable<VendorPaymentMaster>> GetAllByClientAsync(int ClientId);

        Task<VendorPaymentMaster?> GetByIdAsync(int id);

        /// <summary>
        /// The excluded payment id defaults to 0 and openOnly below defaults to true, so a caller
        /// passing only the vendor id gets the default filtering in both lookups.
        /// </summary>
        Task<IEnumerable<BillDueDto>> GetUnpaidBillsAsync(int vendorId, int excludePaymentId = 0);

        Task<IEnumerable<VendorOpenCreditDto>> GetOpenCreditsAsync(int vendorId, bool openOnly = true);

        Task<bool> AddAsync(VendorPaymentMaster model);

        Task<bool> UpdateAsync(VendorPaymentMaster model);

        Task<bool> CancelAsync(int id, string reason, int userId);
    }

}
