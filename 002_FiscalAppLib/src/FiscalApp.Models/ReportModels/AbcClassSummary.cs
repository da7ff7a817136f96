/*
 * For each class, how many rows fall in it and their net sales, each also given as a percentage.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AbcClassSummary
    {
        public string Class { get; set; }
        public int Count { get; set; }
        public decimal CountPercent { get; set; }
        public decimal NetSales { get; set; }
        public decimal SharePercent { get; set; }
    }
}
