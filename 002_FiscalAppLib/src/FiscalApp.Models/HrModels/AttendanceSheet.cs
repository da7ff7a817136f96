/*
 * Attendance days for a date range, plus the count of unmatched punches.
 */
namespace FiscalApp.Models.HrModels
{
    public class AttendanceSheet
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public List<AttendanceDay> Days { get; set; } = new();
        public int UnmatchedPunches { get; set; }
    }
}
