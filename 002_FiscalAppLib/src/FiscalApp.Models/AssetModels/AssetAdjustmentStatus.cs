/*
 * An adjustment is either posted (1) or undone (2).
 */
namespace FiscalApp.Models.AssetModels
{
    // TblAssetAdjustment.Status
    public enum AssetAdjustmentStatus
    {
        Posted = 1,
        Undone = 2,
    }
}
