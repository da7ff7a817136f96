/*
 * Declares the read-only queries behind a dashboard. Each query takes the ids the caller may see,
 * so the caller must set the scope before the call. Money, document, overdue and activity queries
 * are scoped by branch ids. Stock, expiry and inventory queries are scoped by warehouse ids.
 */
using FiscalApp.Models.DashBoardModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.CommonModels;

namespace FiscalApp.Lib.Repositories.DashBoardRepo
{
    public interface IDashboardRepository
    {
        Task<DashboardFinancialOverview> GetFinancialOverviewAsync(List<int> accessibleBranchIds);
        Task<List<MonthlyTrendPoint>> GetSalesPurchaseTrendAsync(List<int> accessibleBranchIds);
        /// <summary>
        /// Unlike the monthly trend query above, this one takes a day count, so the caller sets the
        /// length of the window.
        /// </summary>
        Task<List<MonthlyTrendPoint>> GetDailySalesPurchaseAsync(List<int> accessibleBranchIds, int days);
        Task<List<DashboardAccountRow>> GetCashBankDetailsAsync(List<int> accessibleBranchIds);
        /// <summary>
        /// The purchases flag chooses between two kinds of document, so both kinds share one
        /// method.
        /// </summary>
        Task<List<DashboardDocumentRow>> GetMonthDocumentsAsync(bool purchases, List<int> accessibleBranchIds);
        Task<List<DashboardListItem>> GetOverdueInvoicesAsync(List<int> accessibleBranchIds);
        Task<List<DashboardListItem>> GetOverdueBillsAsync(List<int> accessibleBranchIds);
        Task<List<DashboardListItem>> GetLowStockItemsAsync(List<int> accessibleWarehouseIds);
        Task<List<DashboardListItem>> GetNearExpiryBatchesAsync(List<int> accessibleWarehouseIds);
        Task<List<ActivityLog>> GetRecentActivityAsync(List<int> accessibleBranchIds);
        Task<List<MonthlyTrendPoint>> GetInventoryTrendAsync(List<int> accessibleWarehouseIds);
        Task<List<DashboardListItem>> GetStockInHandAsync(List<int> accessibleWarehouseIds);
    }
}
