namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class StockResetPreview
    {
        public string Blockers { get; set; }
        public bool DispatchCenterEnabled { get; set; }
        public int OpenDispatchLines { get; set; }
        public List<StockResetTransferRow> TransfersInTransit { get; set; }
        public List<StockResetWarehouseRow> Warehouses { get; set; }
        public string Warnings { get; set; }
    }
}
