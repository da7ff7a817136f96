namespace FiscalApp.Models.NonDBModels
{
    public class ImportExecuteResult
    {
        public int FailureCount { get; set; }
        public string Rows { get; set; }
        public int SuccessCount { get; set; }
        public int TotalRows { get; set; }
    }
}
