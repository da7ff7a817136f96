namespace FiscalApp.Models.ReportModels
{
    public class InventorySummaryRow
    {
        public int ClosingQty { get; set; }
        public int OpeningQty { get; set; }
        public int QtyIn { get; set; }
        public int QtyOut { get; set; }
        public decimal ReorderLevel { get; set; }
        public string StockStatusText { get; set; }
    }
}
