/*
 * Holds one dining area of a branch, with names, sort order, an active flag, and tables that start
 * as an empty list.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosDiningArea
    {
        public int BranchId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
        public List<PosTable> Tables { get; set; } = new();
    }
}
