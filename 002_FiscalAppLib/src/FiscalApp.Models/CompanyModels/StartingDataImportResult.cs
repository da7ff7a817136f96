namespace FiscalApp.Models.CompanyModels
{
    public class StartingDataImportResult
    {
        public string Document { get; set; }
        public int FailureCount { get; set; }
        public string Rows { get; set; }
        public int SuccessCount { get; set; }
        public int TotalRows { get; set; }
    }
}
