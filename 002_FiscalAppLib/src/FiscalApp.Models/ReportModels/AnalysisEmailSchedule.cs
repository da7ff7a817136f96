/*
 * Holds one scheduled analysis email: its name, recipients, frequency, send hour and optional day
 * of week or month, offset from UTC in minutes, tax and branch options, creator, active flag, and
 * the time and error of its last send.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AnalysisEmailSchedule
    {
        public string? BranchIds { get; set; }
        public string? CreatedByName { get; set; }
        public AnalysisEmailFrequency Frequency { get; set; }
        public int Id { get; set; }
        public bool IncludeTax { get; set; }
        public bool IsActive { get; set; }
        public string? LastError { get; set; }
        public DateTime? LastSentAt { get; set; }
        public string Name { get; set; }
        public string Recipients { get; set; }
        public int? SendDayOfMonth { get; set; }
        public int? SendDayOfWeek { get; set; }
        public int SendHour { get; set; }
        public int UserIdAdd { get; set; }
        public int UtcOffsetMinutes { get; set; }
    }
}
