namespace FiscalApp.Models.ReportModels
{
    public class ReorderRow
    {
        public string ItemName { get; set; }
        public decimal OnHandQty { get; set; }
        public decimal ReorderLevel { get; set; }
        public decimal Shortfall { get; set; }
        public string StockStatusText { get; set; }
    }
}
