/*
 * Asks to apply column Mappings to the upload named by UploadToken, the same token that
 * ImportPreviewResult returns.
 */
using FiscalApp.Models.CustomerModels;

namespace FiscalApp.Models.NonDBModels
{
    public class ImportExecuteRequest
    {
        public List<ColumnMapping> Mappings { get; set; }
        public string UploadToken { get; set; }
    }
}
