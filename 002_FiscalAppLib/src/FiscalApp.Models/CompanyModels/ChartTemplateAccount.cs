/*
 * One account in a chart template: number, English and Arabic names, group, type code, and group
 * and locked flags.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class ChartTemplateAccount
    {
        public string Arabic { get; set; }
        public string? Description { get; set; }
        public string Group { get; set; }
        public bool IsGroup { get; set; }
        public bool Locked { get; set; }
        public string Name { get; set; }
        public string No { get; set; }
        public int Type { get; set; }
    }
}
