/*
 * Holds the amount collected for one group key, with its share, an optional comparison amount and
 * a growth percentage.
 */
namespace FiscalApp.Models.ReportModels
{
    public class CollectionRow
    {
        public decimal Collected { get; set; }
        public decimal? CompareCollected { get; set; }
        public decimal? GrowthPercent { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public decimal SharePercent { get; set; }
    }
}
