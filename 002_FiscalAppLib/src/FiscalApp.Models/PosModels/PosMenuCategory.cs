/*
 * A category inside a menu, linked back by MenuId, with its own sort order, optional image and
 * active flag; Items starts as an empty list, not null.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosMenuCategory
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public string? ImagePath { get; set; }
        public int? ImageId { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
        public List<PosMenuItem> Items { get; set; } = new();
    }
}
