namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class PDCPaymentDetail
    {
        public int BillId { get; set; }
        public int OpeningBalanceId { get; set; }
        public int PDCPaymentId { get; set; }
        public int PayAmount { get; set; }
    }
}
