/*
 * One recorded position with its time as a DateTime, plus optional accuracy and speed.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class VanTrackPoint
    {
        public DateTime RecordedAt { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public double? Accuracy { get; set; }
        public double? Speed { get; set; }
    }
}
