/*
 * Result of checking an import: the rows with their errors, and counts of valid and failing rows.
 */
namespace FiscalApp.Models.HrModels
{
    public class AttendanceImportPreview
    {
        public List<AttendanceImportRow> Rows { get; set; } = new();
        public int ValidCount { get; set; }
        public int ErrorCount { get; set; }
    }
}
