namespace FiscalApp.Models.AssetModels
{
    public enum AssetAdjustmentType
    {
        AddValue = 1,
        CostCorrection,
    }
}
