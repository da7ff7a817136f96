/*
 * Asset lifecycle; Active is another name for Running (2) and Disposed for Sold (4).
 */
namespace FiscalApp.Models.AssetModels
{
    // TblFixedAsset.Status
    public enum AssetStatus
    {
        Draft = 1,
        Running = 2,
        Active = Running,
        FullyDepreciated = 3,
        Sold = 4,
        Disposed = Sold,
        WrittenOff = 5,
    }
}
