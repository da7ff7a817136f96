/*
 * One row of a financial statement at an indent level, typed by StatementRowType, with an amount
 * and an optional compare amount.
 */
namespace FiscalApp.Models.ReportModels
{
    public class StatementRow
    {
        public int? AccId { get; set; }
        public string? AccNumber { get; set; }
        public decimal Amount { get; set; }
        public decimal? CompareAmount { get; set; }
        public string Label { get; set; }
        public int Level { get; set; }
        public StatementRowType RowType { get; set; }
    }
}
