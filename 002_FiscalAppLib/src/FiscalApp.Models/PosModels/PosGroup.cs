/*
 * Holds a POS group with names, sort order and an active flag; PosDiscount targets groups by this
 * Id.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
    }
}
