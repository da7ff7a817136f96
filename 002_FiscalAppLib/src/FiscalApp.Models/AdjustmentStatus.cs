/*
 * Mirrors AssetAdjustmentStatus.Posted, so both enums give the same stored number.
 */
namespace FiscalApp.Models
{
    public enum AdjustmentStatus
    {
        Posted = (int)AssetModels.AssetAdjustmentStatus.Posted,
    }
}
