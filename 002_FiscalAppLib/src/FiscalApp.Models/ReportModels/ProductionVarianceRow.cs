namespace FiscalApp.Models.ReportModels
{
    public class ProductionVarianceRow
    {
        public decimal ActualQty { get; set; }
        public decimal BOMQty { get; set; }
        public decimal Cost { get; set; }
        public decimal VarianceCost { get; set; }
        public decimal? VariancePercent { get; set; }
        public decimal VarianceQty { get; set; }
    }
}
