namespace FiscalApp.Models.AssetModels
{
    public enum AssetAdjustmentStatus
    {
        Posted = 1,
        Undone,
    }
}
