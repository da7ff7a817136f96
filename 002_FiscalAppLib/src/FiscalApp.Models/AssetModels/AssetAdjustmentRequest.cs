/*
 * Input for making an asset adjustment: the asset, date, type and mode, an amount or a new cost
 * and residual, extra months, an optional offset account and reference, and the acting user.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.AssetModels
{
    public class AssetAdjustmentRequest
    {
        public DateTime AdjDate { get; set; }
        public decimal Amount { get; set; }
        public int AssetId { get; set; }
        public bool ChangeSourceEntry { get; set; }
        public int ExtendMonths { get; set; }
        public AssetCorrectionMode Mode { get; set; }
        public decimal NewCost { get; set; }
        public decimal NewResidual { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Nullable, so a missing offset account is distinct from id 0.
        /// </summary>
        public int? OffsetAccId { get; set; }
        public string? Reference { get; set; }
        public AssetAdjustmentType Type { get; set; }
        public int UserId { get; set; }
    }
}
