/*
 * Holds one adjustment recorded against an asset: its type, mode, status and amount, and the cost,
 * useful life and residual before and after as Old* and New* pairs, together with the offset
 * account and the adding user, each given by id and by name.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.AssetModels
{
    public class AssetAdjustment
    {
        public DateTime AdjDate { get; set; }
        public AssetAdjustmentType AdjType { get; set; }
        public decimal Amount { get; set; }
        public int AssetId { get; set; }
        public DateTime CreatedAt { get; set; }
        public decimal DepAdjustment { get; set; }
        public DateTime EffectiveMonth { get; set; }
        public int Id { get; set; }
        public AssetCorrectionMode Mode { get; set; }
        public decimal NewCost { get; set; }
        public int NewLifeMonths { get; set; }
        public decimal NewResidual { get; set; }
        public string? Note { get; set; }
        public int OffsetAccId { get; set; }
        public string? OffsetAccName { get; set; }
        public decimal OldCost { get; set; }
        public int OldLifeMonths { get; set; }
        public decimal OldResidual { get; set; }
        public string? Reference { get; set; }
        public AssetAdjustmentStatus Status { get; set; }
        /// <summary>
        /// Any AdjType other than AddValue, including CostCorrection, is shown as "Cost
        /// correction".
        /// </summary>
        public string TypeText => AdjType == AssetAdjustmentType.AddValue ? "Value addition" : "Cost correction";
        public int UserIdAdd { get; set; }
        public string? UserName { get; set; }
    }
}
