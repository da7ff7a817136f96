/*
 * One ranked row of a purchase analysis with its key, code and name, current and optional
 * comparison figures, and share and growth percentages.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PurchaseRow
    {
        public string? Code { get; set; }
        public PurchaseFigures? Compare { get; set; }
        public PurchaseFigures Current { get; set; }
        public decimal? GrowthPercent { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public int Rank { get; set; }
        public decimal SharePercent { get; set; }
    }
}
