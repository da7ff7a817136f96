/*
 * A public holiday on a given date, with name and optional regional name.
 */
namespace FiscalApp.Models.HrModels
{
    public class PublicHoliday
    {
        public DateTime HolidayDate { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
    }
}
