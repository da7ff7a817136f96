/*
 * A modifier group with names, a pick range from MinSelect to MaxSelect, an active flag, and
 * options that start as an empty list.
 */
namespace FiscalApp.Models.PosModels
{
    public class ModifierGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public int MinSelect { get; set; }
        public int MaxSelect { get; set; }
        public bool IsActive { get; set; }
        public List<ModifierGroupOption> Options { get; set; } = new();
    }
}
