/*
 * Vendor credit masters reuse the shared transaction repository contract and add only
 * cancellation, which takes a reason and the acting user id.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.TransModels.PurchaseModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    public interface IVendorCreditRepository : ITransactionRepository<VendorCreditMaster>
    {
        Task<bool> CancelAsync(int id, string reason, int userId);
    }
}
