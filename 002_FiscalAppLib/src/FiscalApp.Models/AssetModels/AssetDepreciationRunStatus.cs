namespace FiscalApp.Models.AssetModels
{
    public enum AssetDepreciationRunStatus
    {
        Posted = 1,
        Undone,
    }
}
