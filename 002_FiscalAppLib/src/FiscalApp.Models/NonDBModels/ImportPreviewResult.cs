/*
 * Returns a sheet's column names, sample rows keyed by column, the full row count, and an
 * UploadToken that ImportExecuteRequest sends back.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class ImportPreviewResult
    {
        public List<string> ExcelColumns { get; set; }
        public List<Dictionary<string, string>> SampleRows { get; set; }
        public int TotalRowCount { get; set; }
        public string UploadToken { get; set; }
    }
}
