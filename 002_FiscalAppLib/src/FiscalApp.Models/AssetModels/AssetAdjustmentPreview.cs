/*
 * Carries the figures an adjustment would produce before it is saved: old and new cost, residual,
 * life and monthly charge, book value and posted depreciation before and after, remaining months,
 * runs affected and any warnings.
 */
namespace FiscalApp.Models.AssetModels
{
    public class AssetAdjustmentPreview
    {
        public DateTime AcquisitionEntryDate { get; set; }
        public decimal BookValueAfter { get; set; }
        public decimal BookValueBefore { get; set; }
        public decimal DepAdjustment { get; set; }
        public DateTime EffectiveMonth { get; set; }
        public decimal NewCost { get; set; }
        public int NewLifeMonths { get; set; }
        public decimal NewMonthly { get; set; }
        public decimal NewResidual { get; set; }
        public decimal OldCost { get; set; }
        public int OldLifeMonths { get; set; }
        public decimal OldMonthly { get; set; }
        public decimal OldResidual { get; set; }
        public decimal PostedAfter { get; set; }
        public decimal PostedBefore { get; set; }
        public int RemainingMonths { get; set; }
        public int RunsAffected { get; set; }
        /// <summary>
        /// Starts as an empty list, so warnings can be added without a null check.
        /// </summary>
        public List<string> Warnings { get; set; } = new();
    }
}
