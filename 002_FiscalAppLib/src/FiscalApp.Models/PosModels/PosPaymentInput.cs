namespace FiscalApp.Models.PosModels
{
    public class PosPaymentInput
    {
        public int Amount { get; set; }
        public string? RefNo { get; set; }
        public int TenderId { get; set; }
        public int Tendered { get; set; }
        public int TipAmount { get; set; }
    }
}
