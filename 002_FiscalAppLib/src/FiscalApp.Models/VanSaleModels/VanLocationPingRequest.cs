namespace FiscalApp.Models.VanSaleModels
{
    public class VanLocationPingRequest
    {
        public string Points { get; set; }
    }
}
