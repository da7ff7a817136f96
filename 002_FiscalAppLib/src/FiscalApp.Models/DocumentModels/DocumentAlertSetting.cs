/*
 * Document alert settings: email switch, recipients, frequency, send hour with a UTC offset in
 * minutes, HR alert days, last send time and the modifying user's id.
 */
namespace FiscalApp.Models.DocumentModels
{
    public class DocumentAlertSetting
    {
        public bool EmailEnabled { get; set; }
        public DocumentAlertFrequency Frequency { get; set; }
        public int HrAlertDays { get; set; }
        public DateTime? LastSentAt { get; set; }
        public string? Recipients { get; set; }
        public double SendHour { get; set; }
        public int? UserIdModify { get; set; }
        public int UtcOffsetMinutes { get; set; }
    }
}
