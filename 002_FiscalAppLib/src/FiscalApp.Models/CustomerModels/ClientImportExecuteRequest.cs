/*
 * Runs a client import on the upload named by UploadToken using the column Mappings;
 * UseCommonBranch and UseCommonDate pair with the default branch and the default opening balance
 * date.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class ClientImportExecuteRequest
    {
        public int DefaultBranchId { get; set; }
        public DateTime? DefaultOpeningBalanceDate { get; set; }
        public List<ClientColumnMapping> Mappings { get; set; }
        public string UploadToken { get; set; }
        public bool UseCommonBranch { get; set; }
        public bool UseCommonDate { get; set; }
    }
}
