namespace FiscalApp.Models.PosModels
{
    public class PosMenu
    {
        public List<PosMenuCategory> Categories { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string? Note { get; set; }
        public string? RegionalName { get; set; }
    }
}
