/*
 * Asks for attendance to be recalculated over a date range.
 */
namespace FiscalApp.Models.HrModels
{
    public class RecalculateAttendanceRequest
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }
}
