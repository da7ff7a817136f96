/*
 * Day outcomes numbered from Present (1) to Excused (5); the numbers are stored, so keep them
 * fixed.
 */
namespace FiscalApp.Models.HrModels
{
    // TblAttendanceDay.Status
    public enum AttendanceDayStatus
    {
        Present = 1,
        Absent = 2,
        Weekend = 3,
        Holiday = 4,
        Excused = 5,
    }
}
