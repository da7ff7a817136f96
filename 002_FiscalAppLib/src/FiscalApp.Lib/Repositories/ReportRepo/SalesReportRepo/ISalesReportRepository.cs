/*
 * Declares the read contract for sales reports. Each method takes the same SalesReportFilter and
 * branch id list and returns a list of rows, so a caller can switch report views while keeping one
 * filter and branch scope.
 */
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.SalesReportRepo
{
    /// <summary>
    /// Reads behind the Sales report module. Every method is a read-only SELECT
    /// — nothing here posts or mutates.
    /// </summary>
    public interface ISalesReportRepository
    {
        Task<List<SalesSummaryRow>> GetSalesSummaryAsync(SalesReportFilter filter, List<int> branchIds);
        /// <summary>
        /// The customer, salesperson, branch and category groupings all return SalesByGroupRow, so
        /// one grid layout can show any of the four.
        /// </summary>
        Task<List<SalesByGroupRow>> GetSalesByCustomerAsync(SalesReportFilter filter, List<int> branchIds);
        Task<List<SalesByGroupRow>> GetSalesBySalespersonAsync(SalesReportFilter filter, List<int> branchIds);
        Task<List<SalesByGroupRow>> GetSalesByBranchAsync(SalesReportFilter filter, List<int> branchIds);
        Task<List<SalesByGroupRow>> GetSalesByCategoryAsync(SalesReportFilter filter, List<int> branchIds);
        Task<List<SalesByItemRow>> GetSalesByItemAsync(SalesReportFilter filter, List<int> branchIds);
        Task<List<MonthlyTrendRow>> GetMonthlyTrendAsync(SalesReportFilter filter, List<int> branchIds);
        Task<List<InvoiceDetailsRow>> GetInvoiceDetailsAsync(SalesReportFilter filter, List<int> branchIds);
        Task<List<SalesReturnRow>> GetSalesReturnsAsync(SalesReportFilter filter, List<int> branchIds);
        Task<List<PaymentReceivedRow>> GetPaymentsReceivedAsync(SalesReportFilter filter, List<int> branchIds);
        /// <summary>
        /// Cancelled invoices have their own row type, CancelledInvoiceRow, apart from
        /// InvoiceDetailsRow.
        /// </summary>
        Task<List<CancelledInvoiceRow>> GetCancelledInvoicesAsync(SalesReportFilter filter, List<int> branchIds);
    }
}
