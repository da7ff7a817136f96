namespace FiscalApp.Models.TransModels
{
    public class MemorizedReminderSetting
    {
        public bool EmailEnabled { get; set; }
        public string? Recipients { get; set; }
        public double SendHour { get; set; }
        public int? UserIdModify { get; set; }
        public int UtcOffsetMinutes { get; set; }
    }
}
