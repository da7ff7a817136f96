/*
 * Receivables measures for one period.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReceivablesFigures
    {
        public decimal AverageDaysToCollect { get; set; }
        public decimal Collections { get; set; }
        public decimal CreditSales { get; set; }
        public decimal DaysSalesOutstanding { get; set; }
        public decimal Outstanding { get; set; }
        public decimal Overdue { get; set; }
        /// <summary>
        /// Overdue as a share of Outstanding, rounded to one decimal, and 0 when Outstanding is 0
        /// to avoid dividing by zero; 250 over 1000 gives 25.0.
        /// </summary>
        public decimal OverduePercent => Outstanding != 0 ? Math.Round(Overdue / Outstanding * 100, 1) : 0;
    }
}
