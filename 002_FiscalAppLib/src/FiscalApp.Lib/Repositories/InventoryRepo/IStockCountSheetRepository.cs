/*
 * Contract that builds a stock count sheet from a request.
 */
using FiscalApp.Models.InventoryModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    public interface IStockCountSheetRepository
    {
        Task<StockCountSheet> GetAsync(StockCountSheetRequest request);
    }
}
