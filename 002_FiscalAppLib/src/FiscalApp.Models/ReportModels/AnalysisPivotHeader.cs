/*
 * Names one pivot row or column by key and display name.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisPivotHeader
    {
        public string Key { get; set; }
        public string Name { get; set; }
    }
}
