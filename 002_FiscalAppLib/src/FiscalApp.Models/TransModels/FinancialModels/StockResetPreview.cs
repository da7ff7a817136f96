/*
 * Preview of a stock reset: per-warehouse stock, transfers in transit and open dispatch lines,
 * with blockers, warnings and a CanReset flag. Its lists start empty.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class StockResetPreview
    {
        public List<string> Blockers { get; set; } = new();
        public bool CanReset { get; set; }
        public bool DispatchCenterEnabled { get; set; }
        public int OpenDispatchLines { get; set; }
        public List<StockResetTransferRow> TransfersInTransit { get; set; } = new();
        public List<StockResetWarehouseRow> Warehouses { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
    }
}
