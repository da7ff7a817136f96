using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo
{
    /// <summary>
    /// Customer-side reads for the Receivables report module.
    ///
    /// Inherits the contract the two balance reports (Customer Balance Summary,
    /// Partner Ledger) execute against, so those keep working unchanged.
    /// Every method is a read-only SELECT — nothing here posts or mutates.
    /// </summary>
    public interface IReceivablesReportRepository : IPartyBalanceReports
    {
        /// <summary>
        /// Newest-first ledger for one customer, for the customer-wise statement.
        /// Reads the same documents Partner Ledger reads (invoice_master /
        /// customer_payment_master / customer_payment_master_adv); cash sales are
        /// included only when <paramref name="includeCashSales"/> is set.
        /// </summary>
        Task<List<PartyTransactionRow>> GetCustomerTransactionsAsync(
            int customerId, List<int> branchIds, bool includeCashSales);
    }
}
