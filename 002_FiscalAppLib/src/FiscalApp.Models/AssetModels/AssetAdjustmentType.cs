/*
 * An adjustment either adds value (1) or corrects cost (2).
 */
namespace FiscalApp.Models.AssetModels
{
    // TblAssetAdjustment.AdjType
    public enum AssetAdjustmentType
    {
        AddValue = 1,
        CostCorrection = 2,
    }
}
