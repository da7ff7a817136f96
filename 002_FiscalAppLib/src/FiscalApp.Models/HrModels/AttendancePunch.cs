/*
 * One clock punch keyed by attendance code, with its time, direction, numeric source and optional
 * device. EmployeeId is nullable, so a punch can be stored before its code is matched to an
 * employee.
 */
namespace FiscalApp.Models.HrModels
{
    public class AttendancePunch
    {
        public long Id { get; set; }
        public string AttendanceCode { get; set; }
        public int? EmployeeId { get; set; }
        public DateTime PunchTime { get; set; }
        public PunchDirection Direction { get; set; }
        public int Source { get; set; }
        public int? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
