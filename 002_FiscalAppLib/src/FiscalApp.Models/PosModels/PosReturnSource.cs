namespace FiscalApp.Models.PosModels
{
    public class PosReturnSource
    {
        public string? FullVchNo { get; set; }
        public List<PosReturnLine> Lines { get; set; } = new();
    }
}
