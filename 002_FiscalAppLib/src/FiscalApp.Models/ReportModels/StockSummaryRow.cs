namespace FiscalApp.Models.ReportModels
{
    public class StockSummaryRow
    {
        public decimal AvgCost { get; set; }
        public int OnHandQty { get; set; }
        public decimal StockValue { get; set; }
    }
}
