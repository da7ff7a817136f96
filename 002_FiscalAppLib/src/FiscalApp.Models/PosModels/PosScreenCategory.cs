namespace FiscalApp.Models.PosModels
{
    public class PosScreenCategory
    {
        public string Buttons { get; set; }
        public int Id { get; set; }
    }
}
