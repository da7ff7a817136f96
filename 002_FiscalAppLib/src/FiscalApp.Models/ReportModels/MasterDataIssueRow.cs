/*
 * Holds one problem found in a master record: record id, code, name, group, issue text and
 * severity.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MasterDataIssueRow
    {
        public string? Code { get; set; }
        public string? Group { get; set; }
        public int Id { get; set; }
        public string Issue { get; set; }
        public string Name { get; set; }
        public string Severity { get; set; }
    }
}
