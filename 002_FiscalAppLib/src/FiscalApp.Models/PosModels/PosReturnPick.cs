namespace FiscalApp.Models.PosModels
{
    public class PosReturnPick
    {
        public int DetailId { get; set; }
        public int Qty { get; set; }
    }
}
