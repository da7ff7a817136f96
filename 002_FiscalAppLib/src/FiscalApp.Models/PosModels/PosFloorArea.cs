/*
 * Holds one area of the floor plan with its names and tables, which start empty.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosFloorArea
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public List<PosFloorTable> Tables { get; set; } = new();
    }
}
