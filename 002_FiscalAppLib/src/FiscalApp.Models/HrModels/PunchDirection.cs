/*
 * Punch direction; 0 means unknown, 1 in, 2 out.
 */
namespace FiscalApp.Models.HrModels
{
    // TblAttendancePunch.Direction
    public enum PunchDirection
    {
        Unknown = 0,
        In = 1,
        Out = 2,
    }
}
