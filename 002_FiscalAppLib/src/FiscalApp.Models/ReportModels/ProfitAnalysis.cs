/*
 * Profit analysis result: current figures for a period, optional comparison figures and period,
 * expense account rows, and a trend series at a chosen grain.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ProfitAnalysis
    {
        public ProfitFigures? Compare { get; set; }
        public AnalysisPeriodInfo? ComparePeriod { get; set; }
        public ProfitFigures Current { get; set; }
        public List<ExpenseAccountRow> Expenses { get; set; } = new();
        public AnalysisPeriodInfo Period { get; set; }
        public List<ProfitTrendPoint> Trend { get; set; } = new();
        public AnalysisDimension TrendGrain { get; set; }
    }
}
