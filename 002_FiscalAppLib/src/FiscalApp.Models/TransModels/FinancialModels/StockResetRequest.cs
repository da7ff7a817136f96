/*
 * Asks for a stock reset of the listed warehouses, choosing how open dispatch lines and transfers
 * in transit are handled.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class StockResetRequest
    {
        public StockResetDispatchMode DispatchMode { get; set; }
        public StockResetTransitMode TransitMode { get; set; }
        public int UserId { get; set; }
        public List<int> WarehouseIds { get; set; } = new();
    }
}
