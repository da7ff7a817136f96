/*
 * A background job's interval in minutes, and who updated it and when.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class BackgroundJobSettings
    {
        public int IntervalMinutes { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string? UpdatedByName { get; set; }
    }
}
