/*
 * Email reminder settings for memorized transactions: an enabled flag, recipients, a send hour
 * with a UTC offset in minutes, and the last send time and error.
 */
namespace FiscalApp.Models.TransModels
{
    public class MemorizedReminderSetting
    {
        public bool EmailEnabled { get; set; }
        public int Id { get; set; }
        public string? LastError { get; set; }
        public DateTime? LastSentAt { get; set; }
        public string? Recipients { get; set; }
        public int SendHour { get; set; }
        public int? UserIdModify { get; set; }
        public int UtcOffsetMinutes { get; set; }
    }
}
