/*
 * Vendor report reads: a ledger for one vendor over a required date range, plus pending bills,
 * payment history and a balance summary.
 */
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.VendorReportRepo
{
    public interface IVendorReportRepository
    {
        Task<List<VendorLedgerRow>>                 GetVendorLedgerAsync(int vendorId,   DateTime fromDate, DateTime toDate);
        /// <summary>
        /// Here vendorId is nullable, unlike in the ledger.
        /// </summary>
        Task<IEnumerable<PendingBillRow>>           GetPendingBillsAsync(int? vendorId);
        Task<IEnumerable<VendorPaymentHistoryRow>>  GetPaymentHistoryAsync(DateTime fromDate, DateTime toDate, int? vendorId);
        Task<IEnumerable<VendorReportRow>>          GetVendorBalanceSummaryAsync();
    }
}
