/*
 * A stop at one position, with start and end times and its length in whole minutes.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class VanStop
    {
        public DateTime From { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public int Minutes { get; set; }
        public DateTime To { get; set; }
    }
}
