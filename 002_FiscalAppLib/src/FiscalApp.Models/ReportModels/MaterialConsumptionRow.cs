namespace FiscalApp.Models.ReportModels
{
    public class MaterialConsumptionRow
    {
        public decimal ActualQty { get; set; }
        public decimal StandardQty { get; set; }
        public decimal? VariancePercent { get; set; }
        public decimal VarianceQty { get; set; }
    }
}
