namespace FiscalApp.Models.ReportModels
{
    public class ReceivablesFigures
    {
        public decimal AverageDaysToCollect { get; set; }
        public decimal Collections { get; set; }
        public int CreditSales { get; set; }
        public decimal DaysSalesOutstanding { get; set; }
        public decimal Outstanding { get; set; }
        public decimal Overdue { get; set; }
        public decimal OverduePercent { get; set; }
    }
}
