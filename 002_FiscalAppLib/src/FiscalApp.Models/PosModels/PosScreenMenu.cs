namespace FiscalApp.Models.PosModels
{
    public class PosScreenMenu
    {
        public List<PosScreenCategory> Categories { get; set; }
    }
}
