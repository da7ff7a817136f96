/*
 * A row of a period summary report, tagged with a section and a row type. Count, amount and tax
 * are optional, while the total is required.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PeriodSummaryRow
    {
        public decimal? Amount { get; set; }
        public int? Count { get; set; }
        public string Description { get; set; }
        public int? ExpenseAccountId { get; set; }
        public string? Kind { get; set; }
        public string RowType { get; set; }
        public string Section { get; set; }
        public decimal? Tax { get; set; }
        public decimal Total { get; set; }
    }
}
