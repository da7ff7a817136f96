using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.PayablesReportRepo
{
    /// <summary>
    /// Vendor-side reads for the Payables report module.
    ///
    /// Inherits the contract the two balance reports (Vendor Balance Summary,
    /// Partner Ledger) execute against, so those keep working unchanged.
    /// Every method is a read-only SELECT — nothing here posts or mutates.
    /// </summary>
    public interface IPayablesReportRepository : IPartyBalanceReports
    {
        /// <summary>
        /// The vendor reports reuse the sales-side row shapes (SalesByGroupRow, SalesByItemRow,
        /// InvoiceDetailsRow, SalesReturnRow, PaymentReceivedRow). Changing one of those types
        /// changes both modules.
        /// </summary>
        Task<List<SalesByGroupRow>> GetPurchasesByVendorAsync(PartyReportFilter filter, List<int> branchIds);
        Task<List<SalesByItemRow>> GetPurchasesByItemAsync(PartyReportFilter filter, List<int> branchIds);
        Task<List<InvoiceDetailsRow>> GetBillDetailsAsync(PartyReportFilter filter, List<int> branchIds);
        Task<List<SalesReturnRow>> GetVendorCreditDetailsAsync(PartyReportFilter filter, List<int> branchIds);
        Task<List<PaymentReceivedRow>> GetPaymentsMadeAsync(PartyReportFilter filter, List<int> branchIds);
    }
}
