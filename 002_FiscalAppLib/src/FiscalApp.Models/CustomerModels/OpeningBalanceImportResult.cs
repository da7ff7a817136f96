namespace FiscalApp.Models.CustomerModels
{
    public class OpeningBalanceImportResult
    {
        public int CreatedCount { get; set; }
        public int FailureCount { get; set; }
        public int OverwrittenCount { get; set; }
        public string Rows { get; set; }
        public int TotalRows { get; set; }
        public int UnchangedCount { get; set; }
    }
}
