/*
 * One ranked entry with its class, optional code, name and key, net sales, gross profit, its own
 * share and its cumulative share.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AbcRow
    {
        public string Class { get; set; }
        public string? Code { get; set; }
        public decimal CumulativePercent { get; set; }
        public decimal GrossProfit { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public decimal NetSales { get; set; }
        public int Rank { get; set; }
        public decimal SharePercent { get; set; }
    }
}
