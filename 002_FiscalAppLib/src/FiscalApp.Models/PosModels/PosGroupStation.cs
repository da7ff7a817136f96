/*
 * Links one POS group to one kitchen station.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosGroupStation
    {
        public int PosGroupId { get; set; }
        public int StationId { get; set; }
    }
}
