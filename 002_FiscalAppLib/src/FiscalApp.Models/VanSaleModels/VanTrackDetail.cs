/*
 * Gathers a van's track: its monitor row, the recorded points, the stops, the customers and
 * documents, the opening and closing positions, the distance in kilometres, and minutes spent
 * moving and stopped.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class VanTrackDetail
    {
        public double? CloseLat { get; set; }
        public double? CloseLng { get; set; }
        public List<VanMonitorCustomer> Customers { get; set; }
        public double DistanceKm { get; set; }
        public List<VanMonitorDocument> Documents { get; set; }
        public int MovingMinutes { get; set; }
        public double? OpenLat { get; set; }
        public double? OpenLng { get; set; }
        public List<VanTrackPoint> Points { get; set; }
        public int StoppedMinutes { get; set; }
        public List<VanStop> Stops { get; set; }
        public VanMonitorRow Van { get; set; }
    }
}
