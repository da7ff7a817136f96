namespace FiscalApp.Models.VanSaleModels
{
    public class VanTrackPoint
    {
        public decimal Accuracy { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public DateTime RecordedAt { get; set; }
    }
}
