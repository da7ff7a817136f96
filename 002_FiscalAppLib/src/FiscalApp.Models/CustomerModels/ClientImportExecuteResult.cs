namespace FiscalApp.Models.CustomerModels
{
    public class ClientImportExecuteResult
    {
        public int FailureCount { get; set; }
        public string Rows { get; set; }
        public int SuccessCount { get; set; }
        public int TotalRows { get; set; }
    }
}
