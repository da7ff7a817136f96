/*
 * A generated payroll file as base64 content, with its file name and any warnings.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayrollFile
    {
        public string ContentBase64 { get; set; }
        public string FileName { get; set; }
        public List<string> Warnings { get; set; } = new();
    }
}
