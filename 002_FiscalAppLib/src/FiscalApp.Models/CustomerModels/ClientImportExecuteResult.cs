/*
 * Totals of a client import run, with one ClientImportRowResult per row; Rows starts as an empty
 * list.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class ClientImportExecuteResult
    {
        public int FailureCount { get; set; }
        public List<ClientImportRowResult> Rows { get; set; } = new();
        public int SuccessCount { get; set; }
        public int TotalRows { get; set; }
    }
}
