/*
 * Preview output: HTML and an optional subject.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class TemplatePreviewResult
    {
        public string Html { get; set; }
        public string? Subject { get; set; }
    }
}
