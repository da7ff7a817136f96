/*
 * One customer in a top-debtors list: outstanding and overdue amounts, and the days past due of
 * the oldest overdue item.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TopDebtorRow
    {
        public string? Code { get; set; }
        public int CustomerId { get; set; }
        public string Name { get; set; }
        public int OldestDaysOverdue { get; set; }
        public decimal Outstanding { get; set; }
        public decimal Overdue { get; set; }
    }
}
