/*
 * Straight line (1) is the only depreciation method defined.
 */
namespace FiscalApp.Models.AssetModels
{
    public enum DepreciationMethod
    {
        StraightLine = 1,
    }
}
