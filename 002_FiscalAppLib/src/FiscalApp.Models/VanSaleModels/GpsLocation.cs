/*
 * Holds one GPS reading: its accuracy, latitude and longitude as decimals.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class GpsLocation
    {
        public decimal Accuracy { get; set; }
        public decimal Lat { get; set; }
        public decimal Lng { get; set; }
    }
}
