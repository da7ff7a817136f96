/*
 * Holds the floor plan as a list of areas, which starts empty.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosFloor
    {
        public List<PosFloorArea> Areas { get; set; } = new();
    }
}
