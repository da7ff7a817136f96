/*
 * Carries the attendance rows to import; the list starts empty rather than null.
 */
namespace FiscalApp.Models.HrModels
{
    public class AttendanceImportRequest
    {
        public List<AttendanceImportRow> Rows { get; set; } = new();
    }
}
