/*
 * Tallies one import run with total, success and failure counts; the per-row results in Rows start
 * as an empty list.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class ImportExecuteResult
    {
        public int FailureCount { get; set; }
        public List<CommonModels.ImportResultRow> Rows { get; set; } = new();
        public int SuccessCount { get; set; }
        public int TotalRows { get; set; }
    }
}
