/*
 * One account line of a trial balance, grouped by TypeName, with opening, period and closing
 * amounts each split into debit and credit columns.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TrialBalanceReportRow
    {
        public int AccId { get; set; }
        public string? AccName { get; set; }
        public string? AccNumber { get; set; }
        public decimal ClosingCr { get; set; }
        public decimal ClosingDr { get; set; }
        public decimal OpeningCr { get; set; }
        public decimal OpeningDr { get; set; }
        public decimal PeriodCr { get; set; }
        public decimal PeriodDr { get; set; }
        public string TypeName { get; set; }
    }
}
