/*
 * A run is posted (1) or undone (2), like an adjustment.
 */
namespace FiscalApp.Models.AssetModels
{
    // TblAssetDepreciationRun.Status
    public enum AssetDepreciationRunStatus
    {
        Posted = 1,
        Undone = 2,
    }
}
