/*
 * A menu header with its categories; Categories starts empty rather than null, so callers can add
 * to it without a null check.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosMenu
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public bool IsActive { get; set; }
        public string? Note { get; set; }
        public int TerminalCount { get; set; }
        public List<PosMenuCategory> Categories { get; set; } = new();
    }
}
