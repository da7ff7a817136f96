namespace FiscalApp.Models.ReportModels
{
    public class AnalysisEmailSchedule
    {
        public string? BranchIds { get; set; }
        public AnalysisEmailFrequency Frequency { get; set; }
        public int Id { get; set; }
        public bool IncludeTax { get; set; }
        public bool IsActive { get; set; }
        public DateTime? LastSentAt { get; set; }
        public string Name { get; set; }
        public string Recipients { get; set; }
        public bool SendDayOfMonth { get; set; }
        public bool SendDayOfWeek { get; set; }
        public double SendHour { get; set; }
        public int UserIdAdd { get; set; }
        public int UtcOffsetMinutes { get; set; }
    }
}
