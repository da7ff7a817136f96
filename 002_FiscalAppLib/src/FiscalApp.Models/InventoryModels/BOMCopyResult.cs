namespace FiscalApp.Models.InventoryModels
{
    public class BOMCopyResult
    {
        public int CreatedCount { get; set; }
        public string Notes { get; set; }
        public string Skipped { get; set; }
    }
}
