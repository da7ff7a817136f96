/*
 * One location fix: a time in milliseconds, latitude and longitude as doubles, and optional
 * accuracy, speed and heading.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class VanLocationPoint
    {
        public long RecordedAtMs { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public double? Accuracy { get; set; }
        public double? Speed { get; set; }
        public double? Heading { get; set; }
    }
}
