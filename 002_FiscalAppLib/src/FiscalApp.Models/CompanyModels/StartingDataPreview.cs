/*
 * Column names and row count of an upload, with its UploadToken.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class StartingDataPreview
    {
        public List<string> Columns { get; set; }
        public int RowCount { get; set; }
        public string UploadToken { get; set; }
    }
}
