/*
 * Holds one table on the floor with its seat count and orders, which start empty.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosFloorTable
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<PosFloorOrder> Orders { get; set; } = new();
        public int Seats { get; set; }
    }
}
