/*
 * A table in an area, with seats, sort order and an active flag.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosTable
    {
        public int AreaId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int Seats { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
    }
}
