/*
 * Outcome of an attendance import: punches added and skipped, days recalculated, and error
 * messages.
 */
namespace FiscalApp.Models.HrModels
{
    public class AttendanceImportResult
    {
        public int PunchesAdded { get; set; }
        public int PunchesSkipped { get; set; }
        public int DaysRecalculated { get; set; }
        public List<string> Errors { get; set; } = new();
    }
}
