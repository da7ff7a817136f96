/*
 * One breakdown entry: key, name and optional code, current and optional comparison figures, its
 * share and growth percentages, and rank.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisBreakdownRow
    {
        public string? Code { get; set; }
        public AnalysisFigures? Compare { get; set; }
        public AnalysisFigures Current { get; set; }
        public decimal? GrowthPercent { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public int Rank { get; set; }
        public decimal SharePercent { get; set; }
    }
}
