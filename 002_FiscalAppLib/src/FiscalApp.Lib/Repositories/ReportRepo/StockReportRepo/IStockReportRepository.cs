/*
 * Stock report reads take optional ids in place of a filter object, and return IEnumerable
 * sequences rather than lists.
 */
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.StockReportRepo
{
    public interface IStockReportRepository
    {
        /// <summary>
        /// subCategoryId defaults to null, so callers may omit it.
        /// </summary>
        Task<IEnumerable<StockSummaryRow>>   GetStockSummaryAsync(int? itemId, int? warehouseId, int? categoryId, int? subCategoryId = null);
        Task<IEnumerable<BatchStockRow>>     GetBatchStockAsync(int? itemId, int? warehouseId);
        Task<IEnumerable<StockLedgerReportRow>> GetStockLedgerAsync(int? itemId, int? warehouseId, DateTime? fromDate, DateTime? toDate);
    }
}
