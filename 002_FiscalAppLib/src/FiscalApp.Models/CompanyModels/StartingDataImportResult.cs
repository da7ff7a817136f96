/*
 * Import outcome: document name, total, success and failure counts, and per-row results, which
 * start as an empty list.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class StartingDataImportResult
    {
        public string Document { get; set; }
        public int FailureCount { get; set; }
        public List<CustomerModels.StartingDataRowResult> Rows { get; set; } = new();
        public int SuccessCount { get; set; }
        public int TotalRows { get; set; }
    }
}
