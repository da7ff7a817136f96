/*
 * A screen category of buttons, with optional names and image; Buttons starts as an empty list.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosScreenCategory
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? RegionalName { get; set; }
        public int? ImageId { get; set; }
        public string? ImagePath { get; set; }
        public List<PosScreenButton> Buttons { get; set; } = new();
    }
}
