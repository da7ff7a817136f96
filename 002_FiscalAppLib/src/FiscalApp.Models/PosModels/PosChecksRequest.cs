namespace FiscalApp.Models.PosModels
{
    public class PosChecksRequest
    {
        public string Lines { get; set; }
        public int OrderId { get; set; }
    }
}
