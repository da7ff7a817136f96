namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class PDCPaymentDetail
    {
        public int? BillId { get; set; }
        public int? OpeningBalanceId { get; set; }
        public int PDCPaymentId { get; set; }
        public decimal PayAmount { get; set; }
    }
}
