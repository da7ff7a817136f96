/*
 * Defines a vendor's opening balance record: add, update, cancel with a reason, fetch by record id
 * or vendor id, list all, and upsert from an import.
 */
using FiscalApp.Models.CustomerModels;
using FiscalApp.Models.VendorModels;

namespace FiscalApp.Lib.Repositories.VendorRepo
{
    public interface IVendorOpeningBalanceRepository
    {
        Task<bool> AddAsync(VendorOpeningBalanceMaster model);
        Task<bool> UpdateAsync(VendorOpeningBalanceMaster model);
        Task<bool> CancelAsync(int id, string reason, int userId);
        Task<VendorOpeningBalanceMaster> GetByIdAsync(int id);
        Task<VendorOpeningBalanceMaster> GetByVendorIdAsync(int vendorId);
        Task<IEnumerable<VendorOpeningBalanceMaster>> GetAllAsync();
        /// <summary>
        /// Import rows go through an upsert that reports an OpeningBalanceUpsertResult rather than
        /// a plain bool.
        /// </summary>
        Task<OpeningBalanceUpsertResult> UpsertFromImportAsync(VendorOpeningBalanceMaster model);
    }
}
