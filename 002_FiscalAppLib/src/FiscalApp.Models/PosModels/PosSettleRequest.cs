namespace FiscalApp.Models.PosModels
{
    public class PosSettleRequest
    {
        public int Order { get; set; }
        public List<PosPaymentInput> Payments { get; set; }
    }
}
