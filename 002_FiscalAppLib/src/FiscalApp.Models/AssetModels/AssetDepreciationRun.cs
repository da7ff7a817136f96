namespace FiscalApp.Models.AssetModels
{
    public class AssetDepreciationRun
    {
        public int AssetCount { get; set; }
        public bool CanUndo { get; set; }
        public int? Id { get; set; }
        public DateTime RunMonth { get; set; }
        public AssetDepreciationRunStatus Status { get; set; }
        public decimal TotalAmount { get; set; }
    }
}
