/*
 * Client import preview: the UploadToken, the sheet's column names and its total row count.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class ClientImportPreviewResult
    {
        public List<string> ExcelColumns { get; set; }
        public int TotalRowCount { get; set; }
        public string UploadToken { get; set; }
    }
}
