/*
 * Holds a financial statement's rows with period labels and an optional note.
 */
namespace FiscalApp.Models.ReportModels
{
    public class FinancialStatementResult
    {
        public string? ComparePeriod { get; set; }
        public string? Note { get; set; }
        public string Period { get; set; }
        public List<StatementRow> Rows { get; set; } = new();
    }
}
