namespace FiscalApp.Models.AssetModels
{
    public class AssetAdjustmentPreview
    {
        public DateTime AcquisitionEntryDate { get; set; }
        public string BookValueAfter { get; set; }
        public string BookValueBefore { get; set; }
        public decimal DepAdjustment { get; set; }
        public DateTime EffectiveMonth { get; set; }
        public decimal NewCost { get; set; }
        public int NewLifeMonths { get; set; }
        public decimal NewMonthly { get; set; }
        public decimal NewResidual { get; set; }
        public decimal OldCost { get; set; }
        public int OldLifeMonths { get; set; }
        public string OldMonthly { get; set; }
        public decimal OldResidual { get; set; }
        public decimal PostedAfter { get; set; }
        public string PostedBefore { get; set; }
        public int RemainingMonths { get; set; }
        public int RunsAffected { get; set; }
        public string Warnings { get; set; }
    }
}
