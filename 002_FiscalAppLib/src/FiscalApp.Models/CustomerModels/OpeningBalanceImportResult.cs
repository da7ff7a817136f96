/*
 * Totals of an opening balance import, split into created, overwritten, unchanged and failed, with
 * per-row results typed from VendorModels.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class OpeningBalanceImportResult
    {
        public int CreatedCount { get; set; }
        public int FailureCount { get; set; }
        public int OverwrittenCount { get; set; }
        public List<VendorModels.OpeningBalanceImportRowResult> Rows { get; set; } = new();
        public int TotalRows { get; set; }
        public int UnchangedCount { get; set; }
    }
}
