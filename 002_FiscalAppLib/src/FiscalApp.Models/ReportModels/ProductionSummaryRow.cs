namespace FiscalApp.Models.ReportModels
{
    public class ProductionSummaryRow
    {
        public decimal AverageUnitCost { get; set; }
        public decimal MaterialCost { get; set; }
        public int OutputQty { get; set; }
    }
}
