/*
 * Reports a count of created entries plus two string lists that start empty.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class BOMCopyResult
    {
        public int CreatedCount { get; set; }
        public List<string> Notes { get; set; } = new();
        public List<string> Skipped { get; set; } = new();
    }
}
