/*
 * A menu as the till screen shows it: id, optional name and its categories.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosScreenMenu
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public List<PosScreenCategory> Categories { get; set; } = new();
    }
}
