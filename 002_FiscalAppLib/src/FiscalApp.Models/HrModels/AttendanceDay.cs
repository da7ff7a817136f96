/*
 * One employee's attendance for one work date: first in and last out times, worked, late and
 * overtime minutes, the number of punches behind it, and a status that defaults to Present.
 * IsManual flags a day set by hand, and Note holds free text.
 */
namespace FiscalApp.Models.HrModels
{
    public class AttendanceDay
    {
        public int Id { get; set; }
        public int EmployeeId { get; set; }
        public string? EmployeeCode { get; set; }
        public string? EmployeeName { get; set; }
        public DateTime WorkDate { get; set; }
        public TimeSpan? FirstIn { get; set; }
        public TimeSpan? LastOut { get; set; }
        public int WorkedMinutes { get; set; }
        public int LateMinutes { get; set; }
        public int OvertimeMinutes { get; set; }
        public AttendanceDayStatus Status { get; set; } = AttendanceDayStatus.Present;
        public bool IsManual { get; set; }
        public string? Note { get; set; }
        public int PunchCount { get; set; }
    }
}
