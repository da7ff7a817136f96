/*
 * Contract for resetting stock: a preview over warehouse ids and a transit mode, then the reset
 * itself.
 */
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public interface IStockResetRepository
    {
        Task<StockResetPreview> PreviewAsync(List<int> warehouseIds, StockResetTransitMode transitMode, int userId);
        Task<StockResetResult> ResetAsync(StockResetRequest request);
    }
}
