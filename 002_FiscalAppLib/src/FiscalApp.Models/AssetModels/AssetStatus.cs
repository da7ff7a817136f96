namespace FiscalApp.Models.AssetModels
{
    public enum AssetStatus
    {
        Active = 1,
        Disposed,
        Draft,
        FullyDepreciated,
        Running,
        Sold,
        WrittenOff,
    }
}
